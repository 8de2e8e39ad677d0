/*
 * Groups drawn segments into contours. A union-find sweep merges the endpoints of open segments
 * that lie within tolerance into nodes, and those nodes link segments into connected components.
 * Each component is classified, and simple chains and rings are ordered into directed steps.
 * Closed sources stand alone as one-step loops. Optionally, each dangling endpoint is paired with
 * its nearest other dangling endpoints.
 */
namespace NanoCAD.Contracts;

public static class SelectedContours
{
    public const string Mode="selected_contours";
    static double Distance(Point2 a,Point2 b){return Math.Sqrt(Math.Pow(a.X-b.X,2)+Math.Pow(a.Y-b.Y,2));}
    public static Selection Build(IEnumerable<Source> selection,double tolerance,Action check)=>Build(selection,tolerance,check,true);
    public static Selection Build(IEnumerable<Source> selection,double tolerance,Action check,bool includeNearestGaps)
    {
        // Sorting by handle makes component order and traversal starts deterministic; only open
        // sources contribute endpoints, sorted by X for the sweep.
        var sources=selection.OrderBy(s=>s.Handle,StringComparer.Ordinal).ToArray();var ends=sources.Where(s=>!s.Closed).SelectMany(s=>new[]{new End(s.Handle,"start",s.Start),new End(s.Handle,"end",s.End)}).OrderBy(e=>e.point.X).ToArray();var parent=Enumerable.Range(0,ends.Length).ToArray();
        // Path halving points each visited entry at its grandparent.
        int Find(int a){while(parent[a]!=a){parent[a]=parent[parent[a]];a=parent[a];}return a;}
        // Sorted X removes most distant pairs before exact tolerance checks.
        for(int i=0;i<ends.Length;i++){check();for(int j=i+1;j<ends.Length&&ends[j].point.X-ends[i].point.X<=tolerance;j++){check();if(Distance(ends[i].point,ends[j].point)<=tolerance)parent[Find(j)]=Find(i);}}
        // Chaining can merge ends that are not all mutually close: with tolerance 1, ends at x=0,
        // 0.8 and 1.6 share a node, but 0 and 1.6 are 1.6 apart, so coincident is false.
        var nodes=Enumerable.Range(0,ends.Length).GroupBy(Find).Select(group=>{var members=group.Select(i=>ends[i]).ToArray();bool coincident=members.All(a=>members.All(b=>{check();return Distance(a.point,b.point)<=tolerance;}));return new Node(members,coincident);}).ToArray();
        // Handles must be unique among open sources; a repeated handle makes ToDictionary throw.
        var endNode=nodes.SelectMany(n=>n.ends.Select(e=>new{e.handle,e.end,n})).ToDictionary(x=>(x.handle,x.end),x=>x.n);
        var components=new List<Component>();var visited=new HashSet<string>(StringComparer.Ordinal);
        foreach(var s in sources){check();if(!visited.Add(s.Handle))continue;if(s.Closed){components.Add(new("loop",new[]{s.Handle},new[]{new Step(s.Handle,false)},Array.Empty<Node>()));continue;}
            var stack=new Stack<string>();stack.Push(s.Handle);var connected=new List<string>();var seenNodes=new HashSet<Node>();
            // Handles are marked visited when pushed, so each enters connected once.
            while(stack.TryPop(out var handle)){check();connected.Add(handle);foreach(var which in new[]{"start","end"}){var n=endNode[(handle,which)];if(!seenNodes.Add(n))continue;foreach(var e in n.ends)if(visited.Add(e.handle))stack.Push(e.handle);}}
            var nodeSeen=seenNodes.ToArray();var terminals=nodeSeen.Where(node=>node.ends.Length==1).ToArray();
            // A non-coincident node outranks branching; no single-end node means a loop.
            string status=nodeSeen.Any(n=>!n.coincident)?"ambiguous_coincidence":nodeSeen.Any(n=>n.ends.Length>2)?"branched":terminals.Length==0?"loop":"open";
            // Junctions are every node except clean two-end joins, so dangling ends count.
            var junctions=nodeSeen.Where(n=>n.ends.Length!=2||!n.coincident).ToArray();var sorted=connected.OrderBy(v=>v,StringComparer.Ordinal).ToArray();List<Step>? order=null;
            // Entering a segment through its end walks it reversed; the next step is the first
            // untaken end at the far node. Branched and ambiguous components keep a null order.
            if(status=="loop"||status=="open"){order=new List<Step>();var taken=new HashSet<string>(StringComparer.Ordinal);var cur=status=="loop"?ends.First(e=>e.handle==sorted[0]&&e.end=="start"):terminals.Select(n=>n.ends[0]).OrderBy(e=>e.handle,StringComparer.Ordinal).ThenBy(e=>e.end,StringComparer.Ordinal).First();while(cur!=null&&taken.Add(cur.handle)){check();bool reverse=cur.end=="end";order.Add(new(cur.handle,reverse));cur=endNode[(cur.handle,reverse?"start":"end")].ends.FirstOrDefault(e=>!taken.Contains(e.handle));}}
            components.Add(new(status,sorted,order?.ToArray()!,junctions));
        }
        if(!includeNearestGaps)return new(components.ToArray(),Array.Empty<Gap>());
        var terminalNodes=nodes.Where(n=>n.ends.Length==1).Select(n=>n.ends[0]).ToArray();var gaps=new List<Gap>();var distances=new double[terminalNodes.Length];
        // The from slot in distances holds a stale value but is skipped by ReferenceEquals; a lone
        // terminal leaves best infinite and adds no gap.
        foreach(var from in terminalNodes){check();double best=double.PositiveInfinity;for(int i=0;i<terminalNodes.Length;i++)if(!ReferenceEquals(from,terminalNodes[i])){check();distances[i]=Distance(from.point,terminalNodes[i].point);best=Math.Min(best,distances[i]);}
        // Ties all become gaps, and a mutual pair A, B yields both A to B and B to A.
        for(int i=0;i<terminalNodes.Length;i++)if(!ReferenceEquals(from,terminalNodes[i])&&distances[i]==best)gaps.Add(new Gap(from,terminalNodes[i],best));}
        return new Selection(components.ToArray(),gaps.ToArray());
    }
    public sealed record Source(string Handle,Point2 Start,Point2 End,bool Closed);
    public sealed record Step(string handle,bool reverse);
    public sealed record End(string handle,string end,Point2 point);
    public sealed record Node(End[] ends,bool coincident);
    public sealed record Component(string status,string[] handles,Step[] order,Node[] junctions);
    public sealed record Gap(End from,End nearest,double distance);
    public sealed record Selection(Component[] Components,Gap[] Gaps);
}
