using System;
using System.Collections.Generic;

namespace CyteZo.Core.Platform
{
    /// <summary>Lists the volumes of this machine and compares their identifiers.</summary>
    public interface IVolumeProvider
    {
        IReadOnlyList<VolumeInfo> GetVolumes();

        string Normalize(string identifier);

        StringComparer IdentifierComparer { get; }
    }
}
