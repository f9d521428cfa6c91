namespace Lannoto.Common.Database.Contract.Enums
{
    /// <summary>
    /// Operator of a where or join condition. Is and IsNot are the null-safe forms: a null
    /// column IS NOT 'x' is true, where &lt;&gt; would give unknown. Several names are synonyms.
    /// </summary>
    public enum Comparison
    {
        Equals,
        Equal = Equals,
        NotEquals,
        DoesntEqual = NotEquals,
        Is,
        IsNot,
        IsNull,
        In,
        GreaterThan,
        LessThan,
        LessEqual
    }
}
