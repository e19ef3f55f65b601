using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Gml.Launcher.Core.CaldaRio;

/// <summary>News feed (/api/launcher/news).</summary>
public interface INewsService
{
    /// <summary>The newest <paramref name="limit"/> items.</summary>
    Task<HfNewsResult> LoadAsync(int limit = 10, CancellationToken cancellationToken = default);
}
