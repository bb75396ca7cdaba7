using System.Formats.Asn1;
using System.Text.Json;
using System.Threading.Channels;
using Soulseek;
using TagLib;

namespace EvdaVo.HydraTION.Dashboard.Services
{
    public sealed partial class SoulseekClientService
    {
    }
}
