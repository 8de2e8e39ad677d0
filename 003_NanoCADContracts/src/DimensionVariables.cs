namespace NanoCAD.Contracts;

/// <summary>
/// Current values of all AutoCAD-compatible dimension variables for a drawing.
/// </summary>
public sealed record DimensionVariables
{
    /// <summary>
    /// Value equality and the hash code of this record cover every property below, so adding or
    /// removing one changes which instances compare equal. A `with` expression is the way to change
    /// a value, and it yields a new instance.
    /// </summary>
    public int    dimadec    { get; init; }  // Angular decimal places
    public bool   dimalt     { get; init; }  // Alternate unit dimensioning on/off
    public int    dimaltd    { get; init; }  // Alternate unit decimal places
    /// <summary>
    /// Doubles compare exactly in value equality, so 0.1 + 0.2 and 0.3 make two otherwise identical
    /// instances unequal. NaN equals NaN here, because double.Equals is used.
    /// </summary>
    public double dimaltf    { get; init; }  // Alternate unit scale factor
    public double dimaltrnd  { get; init; }  // Alternate unit rounding
    public int    dimalttd   { get; init; }  // Alternate unit tolerance decimal places
    /// <summary>
    /// Bitmask: several flags are combined with bitwise OR in this one int.
    /// </summary>
    public int    dimalttz   { get; init; }  // Alternate unit tolerance suppression bitmask
    public int    dimaltu    { get; init; }  // Alternate unit format index
    public int    dimaltz    { get; init; }  // Alternate unit zero suppression bitmask
    /// <summary>
    /// Starts empty rather than null, as dimpost does, so a default instance holds no null strings
    /// unless a caller assigns one.
    /// </summary>
    public string dimapost   { get; init; } = "";  // Alternate unit text prefix/suffix
    public int    dimarcsym  { get; init; }  // Arc length symbol position
    public int    dimatfit   { get; init; }  // Text-arrow fit mode
    public int    dimaunit   { get; init; }  // Angular unit format
    public int    dimazin    { get; init; }  // Angular zero suppression bitmask
    public double dimcen     { get; init; }  // Center mark / centre line size
    public int    dimdec     { get; init; }  // Decimal places for primary units
    public double dimdle     { get; init; }  // Dimension line extension past arrow
    public double dimdli     { get; init; }  // Baseline spacing increment
    /// <summary>
    /// Holds one UTF-16 code unit in an int, so a cast to char is needed to use it as a character.
    /// </summary>
    public int    dimdsep    { get; init; }  // Decimal separator (Unicode code unit)
    public double dimexe     { get; init; }  // Extension line extension beyond dimension line
    public double dimexo     { get; init; }  // Extension line offset from origin
    public int    dimfrac    { get; init; }  // Fraction format
    public double dimfxlen   { get; init; }  // Fixed extension line length
    public bool   dimfxlenon { get; init; }  // Extension line fixed length enabled
    public double dimgap     { get; init; }  // Dimension line gap
    public double dimjogang  { get; init; }  // Jogged radius dimension angle
    public int    dimjust    { get; init; }  // Horizontal text justification
    /// <summary>
    /// With no initializer this starts at 0 on a new instance, as dimaltf and dimtfac do.
    /// </summary>
    public double dimlfac    { get; init; }  // Linear unit scale factor
    public bool   dimlim     { get; init; }  // Limits generation
    public int    dimlunit   { get; init; }  // Linear unit format
    public string dimpost    { get; init; } = "";  // Primary unit text prefix/suffix
    public double dimrnd     { get; init; }  // Rounding value
    public bool   dimsah     { get; init; }  // Separate arrow blocks
    public bool   dimsd1     { get; init; }  // Suppress first dimension line
    public bool   dimsd2     { get; init; }  // Suppress second dimension line
    public bool   dimse1     { get; init; }  // Suppress first extension line
    public bool   dimse2     { get; init; }  // Suppress second extension line
    public bool   dimsoxd    { get; init; }  // Suppress outside extension dim lines
    public int    dimtad     { get; init; }  // Vertical text position
    public int    dimtdec    { get; init; }  // Tolerance decimal places
    public double dimtfac    { get; init; }  // Tolerance text height scaling factor
    public int    dimtfill   { get; init; }  // Text background fill mode
    public bool   dimtih     { get; init; }  // Text inside extensions horizontal
    public bool   dimtix     { get; init; }  // Place text inside extensions
    public double dimtm      { get; init; }  // Minus tolerance
    public int    dimtmove   { get; init; }  // Text placement when moved
    public bool   dimtofl    { get; init; }  // Draw dim line between extension lines when text is outside
    public bool   dimtoh     { get; init; }  // Text outside extensions horizontal
    public bool   dimtol     { get; init; }  // Tolerance dimensioning
    public int    dimtolj    { get; init; }  // Tolerance vertical justification
    public double dimtp      { get; init; }  // Plus tolerance
    public double dimtsz      { get; init; }  // Tick mark size
    public double dimtvp     { get; init; }  // Text vertical offset
    public int    dimtzin    { get; init; }  // Tolerance zero suppression bitmask
    public bool   dimupt     { get; init; }  // Cursor update user position
    public int    dimzin     { get; init; }  // Dimension zero suppression bitmask
}
