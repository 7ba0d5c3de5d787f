/*
 * Describes one field through settable properties: its component, name, value type, format, size
 * and output. It also holds an optional comparison made of an operator, a second field, that
 * field's type and a value. The class holds no logic.
 */
namespace VelraNor;

public class FieldDescription
{

    #region properties

    public string Component { get; set; }

    public string Description { get; set; }

    public string Field { get; set; }

    public EType FieldType { get; set; }

    public string Format { get; set; }

    public int Size { get; set; }

    public string Output { get; set; }

    public EComparisonType ComparisonType { get; set; }

    public string ComparisonField { get; set; }

    public EType ComparisonFieldType { get; set; }
    public string ComparisonValue { get; set; }

    #endregion


    #region enums

    /// <summary>
    /// Undefined is the first member of both enums, so FieldType, ComparisonFieldType and
    /// ComparisonType hold Undefined until they are set.
    /// </summary>
    public enum EType
    {
        Undefined,
        Const,
        Int,
        Float,
        Date,
        String,
        Enum,
        Formula,
    }

    public enum EComparisonType
    {
        Undefined,
        Equal,
        NotEqual,
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual,
    }

    #endregion
}
