/*
 * Substitutes the {playerName} and {playerRole} placeholders in authored question text with the
 * values cached on AuthenticationManager, or with fixed defaults when those are unavailable.
 */
namespace Dalvania.ScenarioSimplified
{
    /// <summary>Fills the signed-in player's name and role into authored question text.</summary>
    public static class ScenarioPlayerIdentity
    {
        private const string DefaultPlayerName = "Doctor";
        private const string DefaultPlayerRole = "clinician";

        /// <summary>Replaces {playerName} and {playerRole}; null gives an empty string.</summary>
        public static string ResolveQuestionText(string questionText)
        {
            if (questionText == null)
            {
                return string.Empty;
            }

            AuthenticationManager auth = AuthenticationManager.Instance;
            // Each field falls back on its own when the manager is missing or the cached value is
            // blank or whitespace, so a real name can appear alongside the default role.
            string playerName = auth != null && !string.IsNullOrWhiteSpace(auth.CachedPlayerName)
                ? auth.CachedPlayerName
                : DefaultPlayerName;
            string playerRole = auth != null && !string.IsNullOrWhiteSpace(auth.CachedPlayerRole)
                ? auth.CachedPlayerRole
                : DefaultPlayerRole;

            // Replace is ordinal and case-sensitive, so only exact-case placeholders change, and
            // every occurrence of each one is replaced.
            return questionText
                .Replace("{playerName}", playerName)
                .Replace("{playerRole}", playerRole);
        }
    }
}
