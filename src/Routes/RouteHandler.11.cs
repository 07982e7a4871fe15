using MQTTnet;
using MQTTnet.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using TalroTix.Services;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
    }
}
