namespace CYREZA.Core.Settings;

/// <summary>
/// A single user-curated vocabulary entry. It biases speech transcription toward the exact form
/// of a term and guides the LLM toward the correct spelling for post-editing. Voice is Vietnamese +
/// English mixed, and a term carries its own language tag. Both are plain strings so the Language
/// tag can take new values without a schema break — it is never modelled as an enum.
/// </summary>
/// <param name="Term">The vocabulary term (e.g. "Cần Thơ").</param>
/// <param name="Language">A plain language tag for the term (e.g. "vi"). Free-form string, not an enum.</param>
public sealed record VocabularyTerm(string Term, string Language);
