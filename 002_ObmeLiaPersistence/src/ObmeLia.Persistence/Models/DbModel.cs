/*
 * Defines the empty DbModel base that row classes derive from, and the attributes that mark their
 * schema. PrimaryKey, ForeignKey, VectorLength and PartitionKey go on single properties. UniqueKey
 * and Index go on the class and list their columns as name strings.
 */
using System;

namespace ObmeLia.Persistence.Models
{
    /// <summary>
    /// Base of the row models that SQLiteDbManager maps to tables by reflection (public properties = columns).
    /// </summary>
    public class DbModel
    {
    }

    #region Schema attributes (read by SQLiteDbManager when it builds CREATE TABLE / vec0 / index statements)

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
        /// <summary>
        /// Defaults to false, so a bare [PrimaryKey] marks the key column without auto-increment.
        /// </summary>
        public bool AutoIncrement { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ForeignKeyAttribute : Attribute
    {
        /// <summary>
        /// The table and column are plain strings, and both cascade flags default to false unless
        /// set in the attribute usage.
        /// </summary>
        public string ReferencesTable { get; set; }
        public string ReferencesColumn { get; set; }
        public bool UpdateCascase { get; set; }
        public bool DeleteCascase { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class UniqueKeyAttribute : Attribute
    {
        /// <summary>
        /// Columns are given as strings, so renaming a property does not update them.
        /// </summary>
        public UniqueKeyAttribute(params string[] columns) { Columns = columns; }
        public string[] Columns { get; }
    }

    /// <summary>
    /// AllowMultiple lets one class carry several indexes. Inherited makes an index declared on a
    /// base class show up on derived classes when attributes are read with inheritance.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class IndexAttribute : Attribute
    {
        public IndexAttribute(params string[] columns) { Columns = columns; }
        public string[] Columns { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class VectorLengthAttribute : Attribute
    {
        /// <summary>
        /// Dimension is the element count of the vector column, e.g. 512 when given
        /// PersonVectorModel_1.ReIDFeatureLength.
        /// </summary>
        public VectorLengthAttribute(int dimension) { Dimension = dimension; }
        public int Dimension { get; }
    }

    /// <summary>
    /// Marker only: it has no members, and its presence on a property is the whole signal.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PartitionKeyAttribute : Attribute
    {
    }

    #endregion
}
