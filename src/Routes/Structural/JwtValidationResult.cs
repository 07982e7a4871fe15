/*
 * Carries a JWT check result: a validity flag, the claims and an error message.
 */
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.Structural;

public struct JwtValidationResult
{
    public bool Valid;
    public JObject Claims;
    public string Error;
}
