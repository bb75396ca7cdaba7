using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Soulseek;
using SpotifyAPI.Web;
using TagLib;
using ManagedClient = Soulseek.SoulseekClient;

namespace EvdaVo.HydraTION.Dashboard.Services
{
    public sealed partial class SoulseekClientService
    {
    }
}
