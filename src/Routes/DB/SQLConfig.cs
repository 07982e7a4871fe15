/*
 * Holds the settings for a SQL database connection: a database type, either a full connection
 * string or its parts (server, port, database, credentials), two SSL flags that default to off,
 * and connection and command timeouts that both default to 30.
 */
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Data.Common;

namespace TalroTix.Routes.DB
{
    public class SQLConfig
    {
        public string DatabaseType { get; set; }
        public string ConnectionString { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string Database { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool UseSsl { get; set; } = false;
        public bool TrustServerCertificate { get; set; } = false;
        public int ConnectionTimeout { get; set; } = 30;
        public int CommandTimeout { get; set; } = 30;
    }
}
