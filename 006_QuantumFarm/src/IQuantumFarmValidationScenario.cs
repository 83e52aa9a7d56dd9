/*
 * Contract for a staged validation suite: preflight, setup, update and verify each return a
 * string-to-string map for a suite id, then cleanup.
 */
using System.Collections.Generic;

namespace QuantumFarm;

internal interface IQuantumFarmValidationScenario
{
    IDictionary<string, string> ValidationPreflight(string suiteId);
    IDictionary<string, string> ValidationSetup(string suiteId);
    IDictionary<string, string> ValidationUpdate(string suiteId);
    IDictionary<string, string> ValidationVerify(string suiteId);
    void ValidationCleanup(string suiteId);
}
