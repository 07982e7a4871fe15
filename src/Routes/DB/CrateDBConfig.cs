/*
 * Holds the host, database, credentials and port for one CrateDB route; the port defaults to 5432
 * when unset.
 */
using TalroTix.Routes.Base;
using Npgsql;
using System.Data.Common;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.DB
{
    public class CrateDBConfig
    {
        public string Host { get; set; }
        public string DataBase { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Port { get; set; } = 5432;
    }
}
