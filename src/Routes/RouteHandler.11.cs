using CalrorelCommonsEntities.DataStructures;
using TalroTix.Drivers;
using TalroTix.Entities;
using TalroTix.Entities.Drivers;
using Obsazalibs.SQLDatabaseManagement.BaseEntities;
using MQTTnet;
using MQTTnet.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obsazalibs.Crypto;
using System.Security.Cryptography;
using CalrorelCommonsEntities;
using TalroTix.DataAccess;
using TalroTix.Services;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
    }
}
