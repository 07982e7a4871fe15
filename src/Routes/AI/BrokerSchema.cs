namespace TalroTix.Routes.AI
{
    public static class BrokerSchema
    {
        /// <summary>
        /// The dotted name "schema.table", or the table alone when there is no schema.
        /// </summary>
        public static string Dot(string? schema, string? table)
            => string.IsNullOrEmpty(schema) ? table ?? "" : $"{schema}.{table}";
    }
}
