/*
 * Contract for running a cheat by id and listing known ids.
 */
using System.Collections.Generic;

namespace Telsalin.Core.QA
{
    public interface ICheatRegistry
    {
        object Invoke(string cheatId);
        IReadOnlyCollection<string> KnownCheats();
    }
}
