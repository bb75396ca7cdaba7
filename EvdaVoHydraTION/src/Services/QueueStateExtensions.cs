/*
 * Adds an extension method that tells whether a queue state is an end state.
 */
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using EvdaVo.HydraTION.Models;

namespace EvdaVo.HydraTION.Services
{
    public static class QueueStateExtensions
    {
        /// <summary>
        /// Returns true only for the five listed states; every other state returns false.
        /// </summary>
        public static bool IsFinal(this QueueState s) =>
            s is QueueState.Downloaded or QueueState.NotFound or QueueState.Failed or QueueState.Cancelled
              or QueueState.Skipped;
    }
}
