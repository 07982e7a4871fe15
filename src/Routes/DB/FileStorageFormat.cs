/*
 * Lists the file formats a storage route can write.
 */
using TalroTix.Routes.Base;
using System.Text.Json;
using TalroTix.LOT;

namespace TalroTix.Routes.DB;

public enum FileStorageFormat
{
    CSV,
    JSON
}
