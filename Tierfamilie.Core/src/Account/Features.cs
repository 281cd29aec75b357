using System;

namespace Tierfamilie.Core.Account;

/// <summary>Schalter für Funktionen, die noch erprobt werden.</summary>
public static class Features
    {
        private static bool? _figures;
        /// <summary>
        /// Eigene Figuren: an, wenn die Umgebungsvariable TIERFAMILIE_FIGUREN auf 1 steht
        /// oder ein anderer Server als der Produktionsserver benutzt wird.
        /// </summary>
        public static bool Figures
        {
            get
            {
                // Worked out once on first read and then cached, so later changes to the variable
                // are ignored. Setting the value overrides it. The host comparison ignores case.
                _figures ??= Environment.GetEnvironmentVariable("TIERFAMILIE_FIGUREN") == "1" ||
                    !string.Equals(Api.Base.Host, "petsync.example", StringComparison.OrdinalIgnoreCase);
                return _figures.Value;
            }
            set => _figures = value;
        }
    }
