/*
 * Turns arithmetic text into an immutable tree of constants, references, sign operators and binary
 * + - * / nodes, then renders a canonical text form and evaluates the tree against caller-supplied
 * variable values. Parse enforces user-input limits of 1024 characters, 128 tokens and 16 nesting
 * levels. ParseStored enforces only the 8 MiB UTF-8 budget. Both reject control characters and
 * invalid Unicode before the operator-stack Parser builds the tree. The constructor records
 * distinct reference names and the Canonical text once. Every traversal uses explicit stacks
 * instead of recursion and invokes the optional cancel callback inside its loops.
 */
using System.Globalization;
using System.Text;

namespace NanoCAD.Contracts;

/// <summary>
/// Immutable arithmetic restricted to numeric literals, references and + - * /.
/// It has no expression language: identifiers resolve to immutable finite doubles.
/// </summary>
public sealed class ModelArithmetic
{
    /// <summary>
    /// Applies to stored input length in characters, to its UTF-8 byte count, and to the bytes
    /// emitted by Render.
    /// </summary>
    private const int StoredByteBudget = 8 * 1024 * 1024;
    /// <summary>
    /// No byte-order mark, and throwOnInvalidBytes is true, so GetByteCount throws
    /// EncoderFallbackException on lone surrogates.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly Node _root;
    private readonly Action? _cancel;

    private ModelArithmetic(Node root, Action? cancel)
    {
        _root = root;
        _cancel = cancel;
        // Right is pushed before left, so nodes pop in left-to-right order and names keep their
        // first-seen order; for example "b + a * b" yields References ["b", "a"].
        var ordered = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<Node>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            cancel?.Invoke();
            switch (stack.Pop())
            {
                // Repeated names fail seen.Add and fall through, as constants do.
                case Reference r when seen.Add(r.Name): ordered.Add(r.Name); break;
                case Unary u: stack.Push(u.Value); break;
                case Binary b: stack.Push(b.Right); stack.Push(b.Left); break;
            }
        }
        References = ordered.ToArray();
        Canonical = Render(root, cancel);
    }

    public string[] References { get; }
    public string Canonical { get; }
    /// <summary>True only when the complete validated grammar is one identifier.</summary>
    public bool IsExactIdentifier(string text) => _root is Reference r && string.Equals(r.Name, text, StringComparison.Ordinal);

    /// <summary>
    /// The replacement must itself parse as user input to exactly one identifier, so "x y" or "(x)"
    /// is rejected. The tree is unchanged, and if before never occurs the result equals Canonical.
    /// </summary>
    public string RenameReference(string before, string after)
    {
        if (!Parse(after).IsExactIdentifier(after)) throw Error("The new variable name must be one arithmetic identifier.");
        return Render(_root, _cancel, before, after);
    }

    /// <summary>
    /// Post-order walk: an operator node is first seen with Apply false and is pushed back with
    /// Apply true beneath its children, so its operands are already on the values stack when it is
    /// applied. The variable callback runs once per occurrence of a name.
    /// </summary>
    public double Evaluate(Func<string, double> variable)
    {
        var stack = new Stack<(Node N, bool Apply)>();
        var values = new Stack<double>();
        stack.Push((_root, false));
        while (stack.Count > 0)
        {
            _cancel?.Invoke();
            var item = stack.Pop();
            double value;
            switch (item.N)
            {
                case Constant c: value = c.Value; break;
                case Reference r:
                    value = variable(r.Name);
                    if (!double.IsFinite(value)) throw Error("Referenced value is not finite.");
                    break;
                // Constants and references are matched above, so only unary and binary nodes reach
                // this case on their first visit.
                case Node when !item.Apply:
                    stack.Push((item.N, true));
                    if (item.N is Unary un) stack.Push((un.Value, false));
                    else if (item.N is Binary b) { stack.Push((b.Right, false)); stack.Push((b.Left, false)); }
                    continue;
                case Unary u:
                    value = u.Operator == '-' ? -values.Pop() : values.Pop();
                    break;
                default:
                    var bb = (Binary)item.N;
                    // Right pops first because the left operand was evaluated and pushed earlier.
                    double right = values.Pop(), left = values.Pop();
                    if (bb.Operator == '/' && right == 0D) throw Error("Division by zero.");
                    value = bb.Operator switch { '+' => left + right, '-' => left - right, '*' => left * right, '/' => left / right, _ => throw Error("Unknown operator.") };
                    break;
            }
            // Catches overflow such as 1e308 * 10 becoming infinity.
            if (!double.IsFinite(value)) throw Error("Expression produced a non-finite value.");
            values.Push(value);
        }
        return values.Pop();
    }

    private static DomainException Error(string message) => new("INVALID_MODEL_EXPRESSION", message);
    /// <summary>
    /// Render extends this scale with 3 for sign operators and 4 for constants and references.
    /// </summary>
    private static int Precedence(char operation) => operation is '+' or '-' ? 1 : 2;

    /// <summary>
    /// Each stack entry holds either a node, with its parent's precedence and whether it is a right
    /// operand, or literal text T to emit. Parentheses are added only where the tree shape needs
    /// them: (a-b)-c renders as "a-b-c", while a-(b-c) keeps "a-(b-c)". Output has no spaces.
    /// </summary>
    private static string Render(Node root, Action? cancel, string? before = null, string? after = null)
    {
        var text = new StringBuilder();
        long bytes = 0;
        void Emit(string value)
        {
            bytes += Utf8.GetByteCount(value);
            // The byte count is checked before appending, so the builder never holds more than the
            // budget.
            if (bytes > StoredByteBudget) throw Error("Generated arithmetic exceeds the actual 8 MiB UTF8 syntax budget.");
            text.Append(value);
        }

        var stack = new Stack<(Node? N, string? T, int Parent, bool Right)>();
        // Parent precedence 0 means the root is never parenthesized.
        stack.Push((root, null, 0, false));
        while (stack.Count > 0)
        {
            cancel?.Invoke();
            var item = stack.Pop();
            if (item.T is not null) { Emit(item.T); continue; }
            var node = item.N!;
            // A unary plus has no effect, so it is dropped from the output.
            while (node is Unary { Operator: '+' } up)
            {
                cancel?.Invoke();
                node = up.Value;
            }
            int precedence = node is Binary bin ? Precedence(bin.Operator) : node is Unary ? 3 : 4;
            // A right operand of equal precedence is wrapped even for + and *, so re-parsing
            // rebuilds the same left-associative tree.
            if (precedence < item.Parent || item.Right && node is Binary && precedence == item.Parent)
            {
                Emit("(");
                // The closing parenthesis is pushed before the children, so it is emitted after
                // all of them.
                stack.Push((null, ")", 0, false));
            }
            switch (node)
            {
                // The "R" round-trip format can produce forms such as "1E+20", which Value parses
                // back. Constants are never negative because a leading '-' parses as a sign
                // operator.
                case Constant c: Emit(c.Value.ToString("R", CultureInfo.InvariantCulture)); break;
                case Reference r: Emit(r.Name == before ? after! : r.Name); break;
                case Unary u: Emit("-"); stack.Push((u.Value, null, precedence, false)); break;
                default:
                    var b = (Binary)node;
                    stack.Push((b.Right, null, precedence, true));
                    // Pushed in reverse so the left operand, then the operator, then the right
                    // operand are emitted.
                    stack.Push((null, b.Operator.ToString(), 0, false));
                    stack.Push((b.Left, null, precedence, false));
                    break;
            }
        }
        return text.ToString();
    }

    public static ModelArithmetic Parse(string expression) => ParseCore(expression, true, null);
    public static ModelArithmetic ParseStored(string expression, Action? cancel = null) => ParseCore(expression, false, cancel);

    private static ModelArithmetic ParseCore(string expression, bool userInput, Action? cancel)
    {
        cancel?.Invoke();
        // User input is limited to 1024 characters and must not be only whitespace. For stored
        // input the length check is in characters, and the byte check follows below.
        if (expression is null || expression.Length == 0 || expression.Length > (userInput ? 1024 : StoredByteBudget)
            || (userInput && string.IsNullOrWhiteSpace(expression)))
            throw Error(userInput ? "Use 1–1024 characters of arithmetic without control characters." : "Stored arithmetic exceeds the actual 8 MiB UTF8 syntax budget or is empty.");
        for (int i = 0; i < expression.Length; i++)
        {
            // The callback runs on every 256th character.
            if ((i & 255) == 0) cancel?.Invoke();
            if (char.IsControl(expression[i])) throw Error("Arithmetic cannot contain control characters.");
        }
        try
        {
            if (Utf8.GetByteCount(expression) > StoredByteBudget)
                throw Error("Stored arithmetic exceeds the actual 8 MiB UTF8 syntax budget.");
        }
        catch (EncoderFallbackException)
        {
            throw Error("Arithmetic must contain valid Unicode scalar text.");
        }
        return new(new Parser(expression, userInput, cancel).Parse(), cancel);
    }

    private abstract record Node;
    private sealed record Constant(double Value) : Node;
    private sealed record Reference(string Name) : Node;
    private sealed record Unary(char Operator, Node Value) : Node;
    private sealed record Binary(char Operator, Node Left, Node Right) : Node;

    /// <summary>
    /// Operator-precedence parser. _operators holds binary operators, sign operators flagged Unary,
    /// and '(' markers. _values holds finished subtrees. _nesting counts open parentheses plus
    /// pending sign operators.
    /// </summary>
    private sealed class Parser
    {
        private readonly string _text;
        private readonly bool _userInput;
        private readonly Action? _cancel;
        private readonly Stack<(char Op, bool Unary)> _operators = new();
        private readonly Stack<Node> _values = new();
        private int _position;
        private int _tokens;
        private int _nesting;

        internal Parser(string text, bool userInput, Action? cancel) { _text = text; _userInput = userInput; _cancel = cancel; }

        private void Check() { if ((_position & 255) == 0) _cancel?.Invoke(); }
        private void Token()
        {
            _cancel?.Invoke();
            // Tokens and nesting are counted in both modes, but the limits are enforced only for
            // user input.
            if (++_tokens > 128 && _userInput) throw Error("Expression exceeds 128 tokens.");
        }
        private void Nest()
        {
            if (++_nesting > 16 && _userInput) throw Error("Expression nesting exceeds 16 levels.");
        }
        private void Reduce()
        {
            _cancel?.Invoke();
            var op = _operators.Pop();
            if (op.Unary) { _values.Push(new Unary(op.Op, _values.Pop())); _nesting--; return; }
            var right = _values.Pop();
            var left = _values.Pop();
            _values.Push(new Binary(op.Op, left, right));
        }
        /// <summary>
        /// Pending signs are applied as soon as their operand is complete, so they bind tighter
        /// than any binary operator; for example "-a*b" becomes (-a)*b.
        /// </summary>
        private void ReduceUnary()
        {
            while (_operators.TryPeek(out var op) && op.Unary) Reduce();
        }

        internal Node Parse()
        {
            bool expectValue = true;
            while (_position < _text.Length)
            {
                Check();
                char c = _text[_position];
                // Only the plain space is skipped. Other whitespace that is not a control
                // character is rejected later.
                if (c == ' ') { _position++; continue; }
                // In operand position, + and - are sign operators, and each counts as one nesting
                // level, so seventeen leading minus signs exceed the user limit.
                if (expectValue && (c == '+' || c == '-')) { _position++; Token(); Nest(); _operators.Push((c, true)); continue; }
                if (expectValue && c == '(') { _position++; Token(); Nest(); _operators.Push(('(', false)); continue; }
                if (expectValue) { _values.Push(Value()); ReduceUnary(); expectValue = false; continue; }
                if (c == ')')
                {
                    _position++;
                    Token();
                    while (_operators.TryPeek(out var o) && o.Op != '(') Reduce();
                    if (_operators.Count == 0) throw Error("Unexpected closing parenthesis.");
                    _operators.Pop();
                    _nesting--;
                    // Applies any signs written before the parenthesis, as in "-(a+b)".
                    ReduceUnary();
                    continue;
                }
                if (c != '*' && c != '+' && c != '-' && c != '/') throw Error("Only numbers, existing variable names, parentheses and + - * / are supported.");
                _position++;
                Token();
                while (_operators.TryPeek(out var top) && top.Op != '(' && Precedence(top.Op) >= Precedence(c)) Reduce();
                _operators.Push((c, false));
                expectValue = true;
            }
            // This is reached on a trailing operator or on stored text made only of spaces.
            if (expectValue) throw Error("Expression operand is missing.");
            while (_operators.Count > 0)
            {
                // A '(' still on the stack was never closed.
                if (_operators.Peek().Op == '(') throw Error("Closing parenthesis is missing.");
                Reduce();
            }
            return _values.Pop();
        }

        /// <summary>
        /// Reads an identifier, which starts with a Unicode letter or underscore and continues with
        /// letters, digits or underscores, or a decimal literal with optional fraction and
        /// exponent. The 64-character name limit applies in both modes.
        /// </summary>
        private Node Value()
        {
            static bool Digit(char c) => c is >= '0' and <= '9';
            int start = _position;
            char first = _text[_position];
            if (char.IsLetter(first) || first == '_')
            {
                _position++;
                while (_position < _text.Length && (char.IsLetterOrDigit(_text[_position]) || _text[_position] == '_')) { Check(); _position++; }
                string name = _text[start.._position];
                if (name.Length > 64) throw Error("Variable name exceeds 64 characters.");
                Token();
                return new Reference(name);
            }
            if (!Digit(first) && first != '.') throw Error("Unexpected expression character.");
            while (_position < _text.Length && Digit(_text[_position])) { Check(); _position++; }
            if (_position < _text.Length && _text[_position] == '.')
            {
                _position++;
                while (_position < _text.Length && Digit(_text[_position])) { Check(); _position++; }
            }
            if (_position < _text.Length && (_text[_position] == 'E' || _text[_position] == 'e'))
            {
                _position++;
                if (_position < _text.Length && (_text[_position] == '+' || _text[_position] == '-')) _position++;
                int exponent = _position;
                while (_position < _text.Length && Digit(_text[_position])) { Check(); _position++; }
                if (exponent == _position) throw Error("Exponent digits are missing.");
            }
            // A lone "." fails to parse, and an overflowing literal such as 1e400 is rejected
            // whether parsing fails or yields infinity.
            if (!double.TryParse(_text[start.._position], NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
                throw Error("Invalid finite numeric literal.");
            Token();
            return new Constant(value);
        }
    }
}
