/*
 * A single static map, shared across the process, from string keys to Process objects.
 */
using System.Collections.Generic;
using VRC.CreatorCompanion.Core;

namespace VCCApp.Services
{
    public static class Instances
    {
        public static Dictionary<string, System.Diagnostics.Process> SpawnedProcesses = new Dictionary<string, System.Diagnostics.Process>();
    }
}
