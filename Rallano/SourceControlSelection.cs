/*
 * Holds the primary project and the currently selected repository, turning null into an empty
 * string so neither property returns null.
 */
namespace Rallano;

internal sealed class SourceControlSelection
{
    public SourceControlSelection(string primaryProject)
    {
        PrimaryProject = primaryProject ?? "";
    }

    public string PrimaryProject { get; }
    public string SelectedRepository { get; private set; } = "";

    public void SelectRepository(string path)
    {
        SelectedRepository = path ?? "";
    }
}
