// Stand-in for BPMSoft's own assemblies (BPMSoft.Nui.ServiceModel, BPMSoft.Core, BPMSoft.Common), which are not served:
// only the data contracts that Informer.Core builds, sent to the server as JSON with the platform's enum values.
using System.Collections.Generic;

namespace BPMSoft.Nui.ServiceModel.DataContract
{
    public class UpdateQuery
    {
        public string RootSchemaName { get; set; }
        public ColumnValues ColumnValues { get; set; }
        public Filters Filters { get; set; }
    }

    public class SelectQuery
    {
        public string RootSchemaName { get; set; }
        public SelectQueryColumns Columns { get; set; }
        public Filters Filters { get; set; }
    }

    public class SelectQueryColumns
    {
        public Dictionary<string, SelectQueryColumn> Items { get; set; }
    }

    public class SelectQueryColumn
    {
        public ColumnExpression Expression { get; set; }
    }

    public class ColumnValues
    {
        public Dictionary<string, ColumnExpression> Items { get; set; }
    }

    public class BaseExpression
    {
        public BPMSoft.Core.Entities.EntitySchemaQueryExpressionType ExpressionType { get; set; }
        public string ColumnPath { get; set; }
        public Parameter Parameter { get; set; }
    }

    public class ColumnExpression : BaseExpression
    {
    }

    public class Parameter
    {
        public object Value { get; set; }
        public DataValueType DataValueType { get; set; }
    }

    /// <summary>
    /// The platform's DataValueType has many more members, such as text, integer and boolean; this
    /// stub declares only these three, so no other parameter type can be written through it.
    /// </summary>
    public enum DataValueType
    {
        Guid = 0,
        DateTime = 7,
        Lookup = 10
    }

    public class Filter
    {
        public FilterType FilterType { get; set; }
        public BPMSoft.Core.Entities.FilterComparisonType ComparisonType { get; set; }
        public BPMSoft.Common.LogicalOperationStrict LogicalOperation { get; set; }
        public BaseExpression LeftExpression { get; set; }
        public BaseExpression RightExpression { get; set; }
        public Dictionary<string, Filter> Items { get; set; }
    }

    public class Filters : Filter
    {
    }

    public enum FilterType
    {
        CompareFilter = 1,
        FilterGroup = 6
    }
}

namespace BPMSoft.Core.Entities
{
    public enum EntitySchemaQueryExpressionType
    {
        SchemaColumn = 0,
        Parameter = 2
    }

    public enum FilterComparisonType
    {
        Equal = 3,
        NotEqual = 4,
        LessOrEqual = 6
    }
}

namespace BPMSoft.Common
{
    public enum LogicalOperationStrict
    {
        And = 0,
        Or = 1
    }
}
