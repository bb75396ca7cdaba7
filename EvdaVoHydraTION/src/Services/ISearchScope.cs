/*
 * One open search scope: the caller reports how many candidates (and optionally responses and
 * files) the search produced, then disposes the scope to close it.
 */
namespace EvdaVo.HydraTION.Services;

public interface ISearchScope : IDisposable
{
    /// <summary>
    /// Responses and files are optional. Only the candidate count is required.
    /// </summary>
    void SetResult(int candidates, int? responses = null, int? files = null);
}
