using TalroTix.Serialization;

namespace TalroTix.LOT;

/// <summary>
/// A parsed DEFINE MODEL: its fields, where it publishes, what it stores and fetches, and its
/// output format.
/// </summary>
public class ModelProvider : ASTNode, IModelContainer
{
    public string Name { get; set; }
    public string MqttClientID { get; set; }
    public Dictionary<string, ModelField> Fields { get; } = new Dictionary<string, ModelField>();
    public string BaseTopic { get; set; }
    public int Qos { get; set; }
    public bool Retain { get; set; }
    public bool IsDeclaredModel { get; set; }
    public List<DependentTopic> DependentTopics { get; set; } = new List<DependentTopic>();
    public List<FetchDefinition> FetchClauses { get; } = new List<FetchDefinition>();
    public List<StoreDefinition> StoreClauses { get; } = new List<StoreDefinition>();
    public ModelOutputFormat OutputFormat { get; set; }
    public ModelTypeBehaviour Behaviour { get; set; }

    /// <summary>
    /// Expanded models publish each field on its own sub-topic; COLLAPSED ones publish the whole
    /// model as one JSON document on the base topic.
    /// </summary>
    public enum ModelTypeBehaviour
    {
        Expanded,
        Collapsed
    }

    /// <summary>
    /// One ADD line of a model. A nested field holds its own child fields.
    /// </summary>
    public class ModelField : IModelContainer
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public ExpressionVarHolder SpecificType { get; set; } = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.None, "");
        public ASTNode? Value { get; set; }
        public string? MappedTopic { get; set; }
        public bool IsNested { get; set; }
        public bool IsCollection { get; set; }
        public bool IsDeclaredField { get; set; }
        public string? DeclaredModelName { get; set; }
        public bool isUsedInTrigger { get; set; }
        public ASTNode? TriggerCondition { get; set; }
        public bool isTypeScripted { get; set; }
        public bool isTrigger { get; set; }
        public string MqttClientID { get; set; }
        public List<TransformationNode> Transformations { get; set; } = new List<TransformationNode>();
        public Dictionary<string, ModelField> Fields { get; set; } = new Dictionary<string, ModelField>();
    }
}
