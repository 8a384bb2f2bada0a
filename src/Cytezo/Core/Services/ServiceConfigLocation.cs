using System;

namespace CyteZo.Core.Services
{
    /// <summary>
    /// Outcome of the service's discovery of its own configuration directory.
    /// <para>
    /// <see cref="State"/> is one of: <c>Known</c>, which carries the discovered directory;
    /// <c>NotInstalled</c>, which means the service is not installed (distinct from a failure);
    /// <c>Unknown</c>, which means discovery failed.
    /// </para>
    /// </summary>
    public sealed class ServiceConfigLocation
    {
        /// <summary>The service is not installed — a normal state, NOT an error.</summary>
        public static readonly ServiceConfigLocation NotInstalled =
            new ServiceConfigLocation(Kind.NotInstalled, directory: null);

        /// <summary>A discovery <em>failure</em>; no directory is known.</summary>
        public static readonly ServiceConfigLocation Unknown =
            new ServiceConfigLocation(Kind.Unknown, directory: null);

        private ServiceConfigLocation(Kind state, string? directory)
        {
            State = state;
            Directory = directory;
        }

        /// <summary>Only emitted for a resolved, non-empty directory.</summary>
        public static ServiceConfigLocation At(string directory) =>
            !string.IsNullOrWhiteSpace(directory)
                ? new ServiceConfigLocation(Kind.Known, directory.Trim())
                : Unknown;

        public Kind State { get; }

        /// <summary>The discovered config directory — non-null only when <see cref="State"/> is <see cref="Kind.Known"/>.</summary>
        public string? Directory { get; }

        public override string ToString() =>
            State == Kind.Known ? $"Known({Directory})" : State.ToString();

        public enum Kind
        {
            NotInstalled,
            Unknown,
            Known
        }
    }
}
