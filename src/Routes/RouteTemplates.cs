using System;
using System.Collections.Generic;

namespace TalroTix.Routes
{
    /// <summary>
    /// LOT templates of the route types, with their ADD METADATA (IMAGE, STATUS, DESCRIPTION,
    /// DOCLINK). Not finished yet: the routes issue writes the templates.
    /// </summary>
    public static class RouteTemplates
    {
        public static IEnumerable<string> GetSupportedTypes()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The template of the route type, or null when the type has none.
        /// </summary>
        public static string GetTemplate(string routeType)
        {
            throw new NotImplementedException();
        }

        public static string GetTemplateForAgent(string routeType)
        {
            throw new NotImplementedException();
        }
    }
}
