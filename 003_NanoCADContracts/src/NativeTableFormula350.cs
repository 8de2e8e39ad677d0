/*
 * Parses, rewrites and checks a spreadsheet-style table formula language of A1 cell arithmetic and
 * SUM/AVERAGE/COUNT aggregates. Inspect validates a formula in one left-to-right pass and builds a
 * postfix token string with sorted cell dependencies, handing aggregate calls to Aggregate and
 * ReadReference. Expand then bounds-checks those dependencies against a table size and fills in
 * every cell of each aggregate range. RemapStructural and Shift rewrite formula text for row or
 * column insertion or deletion and for relative fill; both run Inspect before and after the
 * rewrite, so only formulas that parse go in or come out. The optional cancel callback is invoked
 * inside every loop so a caller can abort long work by throwing from it.
 */
using System.Text;
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>
/// Native table formula syntax: same-table A1 arithmetic and SUM/AVERAGE/COUNT
/// aggregates. <see cref="Expand"/> materializes every cell of each aggregate
/// rectangle so dependencies can be checked completely.
/// </summary>
public static class NativeTableFormula350
    {
        /// <summary>
        /// Aggregate names accepted by Aggregate, compared ordinally after the parsed name is
        /// upper-cased, so "sum" and "Sum" are accepted too.
        /// </summary>
        public static readonly string[] Functions = ["SUM", "AVERAGE", "COUNT"];
        /// <summary>
        /// Size cap of 8 MiB, applied to the formula's UTF-8 byte count and to the length of the
        /// generated syntax strings.
        /// </summary>
        private const int Budget = 8 * 1024 * 1024;
        /// <summary>
        /// A parsed A1 reference: zero-based cell plus the '$' flags, kept so rewrites can write
        /// the '$' markers back in the same places.
        /// </summary>
        private readonly record struct Reference(TableFormulaReference343 Cell, bool RowAbsolute, bool ColumnAbsolute);

        /// <summary>
        /// Every syntax rejection uses this code with the last flag false; only size and range
        /// failures use other codes.
        /// </summary>
        private static DomainException Invalid(string message) => new("UNSUPPORTED_TABLE_FORMULA", message, false);
        /// <summary>
        /// Unary plus and minus, stored as 'P' and 'N', bind tightest at 3, then '*' and '/' at 2;
        /// every other operator, meaning binary '+' and '-', gets 1.
        /// </summary>
        internal static int Precedence(char op) => op is 'N' or 'P' ? 3 : op is '*' or '/' ? 2 : 1;
        private static bool AsciiLetter(char ch) => ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z';
        private static bool AsciiDigit(char ch) => ch is >= '0' and <= '9';

        /// <summary>
        /// Converts the formula to postfix with a shunting-yard loop and returns the token string,
        /// all referenced cells, cells that appear only as single aggregate arguments, and the
        /// aggregate ranges. For "=A1+2*B3" the tokens are "R0,0;V2;R2,1;*;+;", because '*'
        /// outranks '+' and is popped first. An empty or blank formula has no operand and is
        /// rejected.
        /// </summary>
        public static TableFormulaSyntax343 Inspect(string formula, Action? cancel = null)
        {
            cancel?.Invoke();
            int utf8;
            // A strict UTF8Encoding throws on unpaired surrogates, so malformed text is reported
            // as an unsupported formula before any size check.
            try { utf8 = new UTF8Encoding(false, true).GetByteCount(formula); }
            catch (EncoderFallbackException) { throw Invalid("Native formula contains invalid Unicode text."); }
            if (utf8 > Budget)
                throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Native formula exceeds the actual8MiB snapshot budget.", false);
            // canonical receives the output tokens, each ending in ';'; operators holds pending
            // operators and '(' markers.
            var canonical = new StringBuilder();
            var operators = new Stack<char>();
            // references collects every cell named directly or as a single aggregate argument;
            // writeReferences holds only cells used directly in arithmetic.
            var references = new HashSet<TableFormulaReference343>();
            var writeReferences = new HashSet<TableFormulaReference343>();
            var aggregateReferences = new HashSet<TableFormulaReference343>();
            var ranges = new List<TableFormulaRangeReference350>();
            // expectOperand switches between operand and operator positions; value records that at
            // least one operand was read, and depth counts open parentheses.
            var at = 0; var depth = 0; var expectOperand = true; var value = false;
            // Appends one token and enforces the size cap on the growing postfix string.
            void Them(string token)
            {
                canonical.Append(token).Append(';');
                if (canonical.Length > Budget)
                    throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Native formula syntax exceeds the actual8MiB snapshot budget.", false);
            }
            void SkipSpaces()
            {
                while (at < formula.Length && formula[at] == ' ') { cancel?.Invoke(); at++; }
            }
            // Pops operators of equal or higher precedence before pushing, which makes binary
            // operators left-associative: "8-2-1" gives "V8;V2;-;V1;-;".
            void Argument_Operator(char op)
            {
                while (operators.TryPeek(out var top) && top != '(' && Precedence(top) >= Precedence(op))
                {
                    cancel?.Invoke(); Them(operators.Pop().ToString());
                }
                operators.Push(op);
            }
            SkipSpaces();
            // A single leading '=' is optional and skipped, so "A1+1" and "=A1+1" parse the same
            // way.
            if (at < formula.Length && formula[at] == '=') { at++; SkipSpaces(); }
            while (at < formula.Length)
            {
                cancel?.Invoke();
                char ch = formula[at];
                if (ch == ' ') { SkipSpaces(); continue; }
                if (ch == '(')
                {
                    // A '(' right after an operand would mean implicit multiplication, which is
                    // rejected.
                    if (!expectOperand) throw Invalid("A native formula requires an operator before a parenthesis.");
                    depth++; operators.Push(ch); at++; continue;
                }
                if (ch == ')')
                {
                    if (expectOperand || depth == 0) throw Invalid("Native formula parentheses are incomplete.");
                    // The depth check above guarantees a matching '(' is on the stack, so Peek
                    // cannot run out before it is found.
                    while (operators.Peek() != '(') { cancel?.Invoke(); Them(operators.Pop().ToString()); }
                    operators.Pop(); depth--; at++; expectOperand = false; continue;
                }
                if (ch is '+' or '-')
                {
                    // In operand position a sign is unary: it is pushed directly, with no popping,
                    // so "--A1" stacks two 'N' operators that apply right to left. expectOperand
                    // stays true because the operand still has to follow.
                    if (expectOperand) { operators.Push(ch == '+' ? 'P' : 'N'); at++; continue; }
                    Argument_Operator(ch); at++; expectOperand = true; continue;
                }
                if (ch is '*' or '/')
                {
                    if (expectOperand) throw Invalid("Native formula requires a numeric operand before multiplication/division.");
                    Argument_Operator(ch); at++; expectOperand = true; continue;
                }
                if (!expectOperand) throw Invalid("Native formula requires an operator between operands.");
                if (AsciiLetter(ch))
                {
                    // Letters followed by an opening parenthesis name an aggregate
                    // function; otherwise they start an A1 reference.
                    int name_end = at; while (name_end < formula.Length && AsciiLetter(formula[name_end])) { cancel?.Invoke(); name_end++; }
                    // Looks past spaces without moving at, so "SUM (A1)" is still seen as a
                    // function call while "AB12" falls through to reference parsing.
                    int next = name_end; Space(formula, ref next, () => cancel?.Invoke());
                    if (next < formula.Length && formula[next] == '(')
                    {
                        // Aggregate starts again from the first letter of the name and leaves at
                        // just after the closing parenthesis; its token counts as one operand.
                        Them(Aggregate(formula, ref at, references, aggregateReferences, ranges, () => cancel?.Invoke()));
                        value = true; expectOperand = false;
                        continue;
                    }
                }
                if (AsciiLetter(ch) || ch == '$')
                {
                    // A leading '$' marks the column as absolute; the letters that follow are then
                    // required.
                    bool columnAbsolute = ch == '$'; if (columnAbsolute) at++;
                    long column = 0; int letters = 0;
                    while (at < formula.Length && AsciiLetter(formula[at]))
                    {
                        cancel?.Invoke();
                        // Base-26 with A as 1: "AB" gives 1*26+2 = 28, stored later as zero-based
                        // column 27. The long accumulator lets the int.MaxValue check catch
                        // overflow before the cast.
                        column = column * 26 + char.ToUpperInvariant(formula[at]) - 'A' + 1;
                        if (column > int.MaxValue) throw Invalid("Native column reference exceeds the SDK integer representation.");
                        letters++; at++;
                    }
                    if (letters == 0) throw Invalid("Use an actual A1 cell reference.");
                    bool rowAbsolute = at < formula.Length && formula[at] == '$'; if (rowAbsolute) at++;
                    int row_start = at;
                    while (at < formula.Length && AsciiDigit(formula[at])) { cancel?.Invoke(); at++; }
                    // NumberStyles.None accepts only plain digits, and row 0 is rejected, so "A0"
                    // and a missing row both fail here.
                    if (row_start == at || !int.TryParse(formula.AsSpan(row_start, at - row_start), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int row1) || row1 < 1)
                        throw Invalid("Use a same-table A1 reference or a published native aggregate; external/named references need their adapter.");
                    // Rows and columns are stored zero-based: "$B$3" becomes row 2, column 1.
                    var cell = new TableFormulaReference343(row1 - 1, checked((int)column - 1));
                    references.Add(cell); writeReferences.Add(cell);
                    // Emits "R<row>,<column>" with '$' in front of an absolute part, e.g. "R$2,1"
                    // for "B$3".
                    Them("R" + (rowAbsolute ? "$" : "") + cell.Row.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + (columnAbsolute ? "$" : "") + cell.Column.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                else if (AsciiDigit(ch) || ch == '.')
                {
                    int start = at; bool period = false;
                    // Accepts at most one period; a second period stops the literal, and that
                    // character then fails as an operand with no operator before it.
                    while (at < formula.Length && (AsciiDigit(formula[at]) || formula[at] == '.' && !period))
                    { cancel?.Invoke(); if (formula[at] == '.') period = true; at++; }
                    // An 'E' must be followed by at least one digit, after an optional sign, or
                    // the literal is rejected.
                    if (at < formula.Length && formula[at] is 'E' or 'e')
                    {
                        at++; if (at < formula.Length && formula[at] is '+' or '-') at++;
                        int exponent_start = at;
                        while (at < formula.Length && AsciiDigit(formula[at])) { cancel?.Invoke(); at++; }
                        if (at == exponent_start) throw Invalid("Native numeric exponent is incomplete.");
                    }
                    // NumberStyles.Float with the invariant culture needs '.' as the decimal
                    // point; literals too large to be finite, such as "1e999", are rejected.
                    if (!double.TryParse(formula.AsSpan(start, at - start), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number) || !double.IsFinite(number))
                        throw Invalid("Use finite numeric literals in the native formula.");
                    // Round-trip format in the invariant culture.
                    Them("V" + number.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                }
                else throw Invalid("Use same-table A1 arithmetic with + - * / parentheses and native SUM/AVERAGE/COUNT of cell references/ranges; fields and external references need their adapter.");
                // Reached only after a reference or numeric literal; an aggregate has already set
                // these flags and continued.
                value = true; expectOperand = false;
            }
            cancel?.Invoke();
            // Rejects text ending in an operator, unclosed parentheses, or no operand at all.
            if (!value || expectOperand || depth != 0) throw Invalid("Native formula arithmetic is incomplete.");
            // After the last operand, remaining operators are emitted from the top of the stack
            // down.
            while (operators.Count > 0) { cancel?.Invoke(); Them(operators.Pop().ToString()); }
            // Cells used both directly and inside an aggregate count as direct uses, so they are
            // left out of the aggregate-only list. Range interiors are not listed here; Expand
            // adds them.
            return new(canonical.ToString(),
                references.OrderBy(r => r.Row).ThenBy(r => r.Column).ToArray(),
                aggregateReferences.Except(writeReferences).OrderBy(r => r.Row).ThenBy(r => r.Column).ToArray(),
                ranges.ToArray());
        }

        /// <summary>
        /// Same "R&lt;row&gt;,&lt;column&gt;" shape as Inspect's reference tokens, so aggregate
        /// arguments and plain references look alike.
        /// </summary>
        private static string Key(Reference value) => "R" + (value.RowAbsolute ? "$" : "") + value.Cell.Row.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + (value.ColumnAbsolute ? "$" : "") + value.Cell.Column.ToString(System.Globalization.CultureInfo.InvariantCulture);

        private static void Space(string text, ref int at, Action cancel)
        {
            while (at < text.Length && text[at] == ' ') { cancel(); at++; }
        }

        /// <summary>
        /// Reads one A1 reference at at and leaves at just after its row digits, applying the same
        /// column and row rules as Inspect.
        /// </summary>
        private static Reference ReadReference(string text, ref int at, Action cancel)
        {
            bool absolute = at < text.Length && text[at] == '$'; if (absolute) at++;
            var column = 0L; int letters = 0;
            while (at < text.Length && AsciiLetter(text[at]))
            {
                cancel();
                column = column * 26 + char.ToUpperInvariant(text[at]) - 'A' + 1;
                if (column > int.MaxValue) throw Invalid("Column exceeds native integer indices.");
                letters++; at++;
            }
            if (letters == 0) throw Invalid("An aggregate argument needs an A1 reference or rectangular A1 range.");
            bool rowAbsolute = at < text.Length && text[at] == '$'; if (rowAbsolute) at++;
            int digits = at;
            while (at < text.Length && AsciiDigit(text[at])) { cancel(); at++; }
            if (digits == at || !int.TryParse(text.AsSpan(digits, at - digits), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int row1) || row1 < 1) throw Invalid("An aggregate argument needs a positive native A1 row.");
            // The column is checked against int.MaxValue inside the loop, so this cast cannot
            // overflow, though column "A" times zero letters cannot happen because letters must be
            // positive.
            return new(new(row1 - 1, (int)column - 1), rowAbsolute, absolute);
        }

        /// <summary>
        /// Parses NAME(arg, arg, ...) where each argument is a cell or a FIRST:LAST range, and
        /// returns one token, e.g. "SUM(A1:B2, $C3)" gives "F:SUM[R0,0:R1,1|R2,$2]".
        /// </summary>
        private static string Aggregate(string text, ref int at, HashSet<TableFormulaReference343> references, HashSet<TableFormulaReference343> aggregateReferences, List<TableFormulaRangeReference350> ranges, Action cancel)
        {
            // Single-cell arguments count as references and as aggregate-only candidates; range
            // cells are recorded only as a range.
            void AddSingle(TableFormulaReference343 cell)
            {
                cancel();
                references.Add(cell);
                aggregateReferences.Add(cell);
            }
            int name_start = at;
            while (at < text.Length && AsciiLetter(text[at])) { cancel(); at++; }
            string name = text[name_start..at].ToUpperInvariant();
            if (!Functions.Contains(name, StringComparer.Ordinal)) throw Invalid("Use documented native SUM, AVERAGE or COUNT.");
            Space(text, ref at, cancel);
            // The post-increment uses up the '(' only when it is present; the error covers the end
            // of text as well.
            if (at == text.Length || text[at++] != '(') throw Invalid("Native aggregate needs argument parentheses.");
            var syntax = new StringBuilder("F:").Append(name).Append('[');
            int arguments = 0;
            while (true)
            {
                Space(text, ref at, cancel);
                // ReadReference throws on an empty argument, so "SUM()" and a trailing comma are
                // rejected there.
                var first = ReadReference(text, ref at, cancel); Space(text, ref at, cancel);
                syntax.Append(Key(first));
                if (at < text.Length && text[at] == ':')
                {
                    at++; Space(text, ref at, cancel);
                    var last = ReadReference(text, ref at, cancel); Space(text, ref at, cancel);
                    // Only top-left to bottom-right order is accepted: "B2:A1" fails while "A1:B2"
                    // and the single-cell range "A1:A1" pass.
                    if (last.Cell.Row < first.Cell.Row || last.Cell.Column < first.Cell.Column)
                        throw Invalid("Use a rectangular range from top-left to bottom-right.");
                    ranges.Add(new(first.Cell, last.Cell));
                    syntax.Append(':').Append(Key(last));
                }
                else AddSingle(first.Cell);
                if (syntax.Length > Budget) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Native aggregate syntax exceeds actual8MiB bytes.", false);
                arguments++;
                // Text that ends inside the argument list, with no ')', is reported here.
                if (at == text.Length) throw Invalid("Native aggregate arguments are incomplete.");
                char delimiter = text[at++];
                if (delimiter == ')') break;
                if (delimiter != ',') throw Invalid("Separate native aggregate references/ranges with a comma.");
                syntax.Append('|');
            }
            // The loop reads at least one argument before it can break, so this count check does
            // not fail on any parsed input.
            if (arguments == 0) throw Invalid("A native aggregate needs at least one reference.");
            return syntax.Append(']').ToString();
        }

        /// <summary>
        /// Returns a copy of syntax whose reference lists include every cell inside every range,
        /// after checking that all cells lie inside a rows-by-columns table. Cells named directly
        /// in arithmetic are never marked aggregate-only, even when a range also covers them.
        /// </summary>
        public static TableFormulaSyntax343 Expand(TableFormulaSyntax343 syntax, int rows, int columns, Action cancel)
        {
            var explicitReferences = syntax.References.ToHashSet();
            var aggregateOnly = (syntax.AggregateOnlyReferences ?? []).ToHashSet();
            // Cells written directly in arithmetic; range cells in this set must not become
            // aggregate-only.
            var writeReferences = explicitReferences.Except(aggregateOnly).ToHashSet();
            long bytes = 0;
            // Rejects out-of-table cells and adds each admitted cell's JSON size plus one byte as
            // a separator, failing once the total passes 8 MiB.
            void Admit(TableFormulaReference343 reference)
            {
                cancel();
                if (reference.Row < 0 || reference.Column < 0 || reference.Row >= rows || reference.Column >= columns)
                    throw new DomainException("CELL_OUT_OF_RANGE", "Native formula reference is outside this exact Table.", false);
                bytes += JsonSerializer.SerializeToUtf8Bytes(reference, Wire.Json).Length + 1;
                if (bytes > 8 * 1024 * 1024) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Complete native formula dependencies exceed actual8MiB bytes.", false);
            }
            foreach (var reference in explicitReferences) Admit(reference);
            foreach (var range in syntax.Ranges ?? [])
            {
                cancel();
                // Aggregate only records ranges with First no greater than Last on both axes, so
                // these checks bound the whole rectangle.
                if (range.First.Row < 0 || range.First.Column < 0 || range.Last.Row >= rows || range.Last.Column >= columns)
                    throw new DomainException("CELL_OUT_OF_RANGE", "Native aggregate rectangle is outside this exact Table.", false);
                // long counters avoid overflow when Last equals int.MaxValue. For A1:B2 the loop
                // visits (0,0), (0,1), (1,0) and (1,1).
                for (long row = range.First.Row; row <= range.Last.Row; row++)
                    for (long column = range.First.Column; column <= range.Last.Column; column++)
                    {
                        cancel();
                        var reference = new TableFormulaReference343((int)row, (int)column);
                        // HashSet.Add returns false for cells already admitted, so each cell is
                        // bounds-checked and counted toward the byte budget once.
                        if (explicitReferences.Add(reference)) Admit(reference);
                        if (!writeReferences.Contains(reference)) aggregateOnly.Add(reference);
                    }
            }
            // The with-expression keeps the canonical syntax and ranges and replaces only the two
            // lists, each sorted by row and then column.
            return syntax with { References = explicitReferences.OrderBy(item => item.Row).ThenBy(item => item.Column).ToArray(),
                AggregateOnlyReferences = aggregateOnly.OrderBy(item => item.Row).ThenBy(item => item.Column).ToArray() };
        }

        /// <summary>
        /// Rewrites references for inserting or deleting count rows or columns at zero-based index,
        /// keeping '$' flags and copying all other text unchanged. Absolute references move as
        /// well, because structure changes move every cell. Plain references to deleted cells throw
        /// ReferenceRemoved.
        /// </summary>
        public static string RemapStructural(string formula, bool rows, bool insert, int index, int count, Action? cancel = null)
        {
            Inspect(formula, () => cancel?.Invoke());
            if (index < 0 || count <= 0) throw new DomainException("INVALID_ARGUMENT", "Use a nonnegative structural index and positive count.", false);
            var result = new StringBuilder();
            // Insert shifts values at or after index up by count. Delete removes index to
            // index+count-1 and shifts later values down: deleting index 2, count 3 maps 6 to 3,
            // keeps 1 and throws for 3.
            int Map(int value)
            {
                cancel?.Invoke();
                if (!insert && value >= index && value < index + (long)count) throw ReferenceRemoved();
                long next = insert && value >= index ? value + (long)count : !insert && value >= index + (long)count ? value - count : value;
                if (next is < 0 or >= int.MaxValue) throw Invalid("Structural formula mapping exceeds native A1 indices.");
                return (int)next;
            }
            Reference MapReference(Reference value)
            {
                if (rows) return value with { Cell = value.Cell with { Row = Map(value.Cell.Row) } };
                return value with { Cell = value.Cell with { Column = Map(value.Cell.Column) } };
            }
            (Reference, Reference) MapBound(Reference first, Reference last)
            {
                if (insert) return (MapReference(first), MapReference(last));
                int firstValue = rows ? first.Cell.Row : first.Cell.Column;
                int lastValue = rows ? last.Cell.Row : last.Cell.Column;
                long firstNext = firstValue >= index && firstValue < index + (long)count ? index + (long)count : firstValue;
                long lastNext = lastValue >= index && lastValue < index + (long)count ? index - 1L : lastValue;
                if (firstNext > lastNext || firstNext > lastValue || lastNext < firstValue) throw ReferenceRemoved();
                if (firstNext >= int.MaxValue) throw ReferenceRemoved();
                // Map runs on the adjusted endpoint, which now lies outside the deleted block, so
                // it only shifts and does not throw.
                var newFirst = rows ? first with { Cell = first.Cell with { Row = Map((int)firstNext) } }
                    : first with { Cell = first.Cell with { Column = Map((int)firstNext) } };
                var newLast = rows ? last with { Cell = last.Cell with { Row = Map((int)lastNext) } }
                    : last with { Cell = last.Cell with { Column = Map((int)lastNext) } };
                return (newFirst, newLast);
            }
            void Write(Reference value)
            {
                // The column text is the CellName result for row index 0 with its last character
                // dropped; the row is then written one-based.
                string column = NativeTableFormula343.CellName(new TableFormulaReference343(0, value.Cell.Column))[..^1];
                if (value.ColumnAbsolute) result.Append('$');
                result.Append(column);
                if (value.RowAbsolute) result.Append('$');
                result.Append(value.Cell.Row + 1L);
            }
            for (int at = 0; at < formula.Length;)
            {
                cancel?.Invoke();
                int tokenStart = at;
                char ch = formula[at];
                // Number literals are copied as written, so their digits are never mistaken for
                // references.
                if (AsciiDigit(ch) || ch == '.')
                {
                    while (at < formula.Length && (AsciiDigit(formula[at]) || formula[at] == '.')) { cancel?.Invoke(); at++; }
                    if (at < formula.Length && formula[at] is 'E' or 'e')
                    {
                        at++; if (at < formula.Length && formula[at] is '+' or '-') at++;
                        while (at < formula.Length && AsciiDigit(formula[at])) { cancel?.Invoke(); at++; }
                    }
                    result.Append(formula.AsSpan(tokenStart, at - tokenStart));
                    continue;
                }
                if (AsciiLetter(ch) || ch == '$')
                {
                    int nameEnd = at;
                    while (nameEnd < formula.Length && AsciiLetter(formula[nameEnd])) { cancel?.Invoke(); nameEnd++; }
                    int probe = nameEnd;
                    void SkipSpaceOnly() { while (probe < formula.Length && formula[probe] == ' ') { cancel?.Invoke(); probe++; } }
                    SkipSpaceOnly();
                    // A name followed by '(' is a function; only the name is copied, and the
                    // parenthesis and arguments go through the loop as ordinary text.
                    if (probe < formula.Length && formula[probe] == '(') { result.Append(formula.AsSpan(at, nameEnd - at)); at = nameEnd; continue; }
                    var first = ReadReference(formula, ref at, () => cancel?.Invoke());
                    int afterFirst = at;
                    Space(formula, ref afterFirst, () => cancel?.Invoke());
                    // Looks ahead past spaces for ':' so "A1 : B3" is mapped as one range; the
                    // spaces around the colon are dropped from the output.
                    if (afterFirst < formula.Length && formula[afterFirst] == ':')
                    {
                        at = afterFirst + 1; Space(formula, ref at, () => cancel?.Invoke());
                        var last = ReadReference(formula, ref at, () => cancel?.Invoke());
                        var mapped = MapBound(first, last);
                        Write(mapped.Item1); result.Append(':'); Write(mapped.Item2);
                    }
                    else Write(MapReference(first));
                    continue;
                }
                result.Append(ch); at++;
            }
            string next = result.ToString();
            // Re-parsing checks that the rewritten text is still a valid formula before it is
            // returned.
            Inspect(next, () => cancel?.Invoke());
            return next;
        }

        /// <summary>
        /// Applies relative fill: relative row and column parts move by the deltas and '$' parts
        /// stay. Shifting "B2+$B$2" by one row and one column gives "C3+$B$2". Ranges are shifted
        /// one endpoint at a time, because ':' is copied as ordinary text.
        /// </summary>
        public static string Shift(string formula, int rowDelta, int columnDelta, Action? cancel = null)
        {
            Inspect(formula, () => cancel?.Invoke());
            var result = new StringBuilder();
            for (int at = 0; at < formula.Length;)
            {
                cancel?.Invoke();
                int tokenStart = at;
                char ch = formula[at];
                if (AsciiDigit(ch) || ch == '.')
                {
                    while (at < formula.Length && (AsciiDigit(formula[at]) || formula[at] == '.')) { cancel?.Invoke(); at++; }
                    if (at < formula.Length && formula[at] is 'E' or 'e')
                    {
                        at++; if (at < formula.Length && formula[at] is '+' or '-') at++;
                        while (at < formula.Length && AsciiDigit(formula[at])) { cancel?.Invoke(); at++; }
                    }
                    result.Append(formula.AsSpan(tokenStart, at - tokenStart)); continue;
                }
                if (AsciiLetter(ch) || ch == '$')
                {
                    int wordEnd = at;
                    while (wordEnd < formula.Length && AsciiLetter(formula[wordEnd])) { cancel?.Invoke(); wordEnd++; }
                    int lookahead = wordEnd; Space(formula, ref lookahead, () => cancel?.Invoke());
                    if (lookahead < formula.Length && formula[lookahead] == '(') { result.Append(formula.AsSpan(at, wordEnd - at)); at = wordEnd; continue; }
                    var value = ReadReference(formula, ref at, () => cancel?.Invoke());
                    // long arithmetic keeps a large delta from wrapping before the range check
                    // below.
                    long row = value.Cell.Row + (value.RowAbsolute ? 0 : rowDelta);
                    long column = value.Cell.Column + (value.ColumnAbsolute ? 0 : columnDelta);
                    if (row is < 0 or >= int.MaxValue || column is < 0 or >= int.MaxValue) throw Invalid("Relative formula fill moves an A1 reference outside native indices.");
                    string columnName = NativeTableFormula343.CellName(new TableFormulaReference343(0, (int)column))[..^1];
                    if (value.ColumnAbsolute) result.Append('$');
                    result.Append(columnName);
                    if (value.RowAbsolute) result.Append('$');
                    result.Append(row + 1);
                }
                else { result.Append(ch); at++; }
            }
            // The result is parsed again so a fill that produces invalid text fails here rather
            // than being returned.
            Inspect(result.ToString(), () => cancel?.Invoke());
            return result.ToString();
        }

        /// <summary>
        /// Thrown by RemapStructural when a deletion removes a plain reference or every cell of a
        /// range.
        /// </summary>
        internal static DomainException ReferenceRemoved()
            => new("TABLE_FORMULA_REFERENCE_REMOVED", "This retained native formula addresses a removed cell or entire range. Supply formula_replacements for its before-operation anchor using final table coordinates.", false);
    }
