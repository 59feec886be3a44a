namespace Slicinator.Services;

/// <summary>
/// The service that transcribes narration into slide notes. Stored by name in the preferences.
/// </summary>
public enum AiNotesProviderKind
{
    None,
    OpenAI,
    AzureOpenAI
}
