// Part of the nanoCAD stand-in (plain replacement of the CAD host API for this project's bridge).
namespace Teigha.DatabaseServices
{
    public partial class Database
    {
        // a new drawing holds a "Standard" table style and a "Standard" multileader style, both current;
        // its "Standard" dimension style writes its text in the "Standard" text style
        partial void BuildAnnotationDefaults()
        {
            ((DimStyleTableRecord)Find(dimstyle)).Dimtxsty = Textstyle;
            var table = new TableStyle { Name = "Standard" }; table.SetTextStyle(Textstyle, 7);
            ((DBDictionary)Find(NOD.GetAt("ACAD_TABLESTYLE").H)).SetAt("Standard", table); tablestyle = table.handle;
            var leader = new MLeaderStyle { Name = "Standard", TextStyleId = Textstyle };
            ((DBDictionary)Find(NOD.GetAt("ACAD_MLEADERSTYLE").H)).SetAt("Standard", leader); mleaderstyle = leader.handle;
        }
    }
}
