/*
 * Checks how a task's place in the space, folder and list hierarchy turns into a client key and a
 * display name at each ClientLevel. Each row builds one location and compares one derived value.
 */
namespace Clocky10.Core.Tests;

public class LocationTests
{
    [Theory]
    [InlineData(ClientLevel.Folder, "Acme", "Web", 1, "Acme")]       // only list of its folder
    [InlineData(ClientLevel.Folder, "Acme", "Web", 2, "Acme › Web")]
    [InlineData(ClientLevel.Folder, "Acme", "Acme", 2, "Acme")]       // list equal to client
    [InlineData(ClientLevel.Folder, null, "Web", 1, "Web")]           // list right in the space is its own client
    [InlineData(ClientLevel.Space, null, "Web", 1, "Ops › Web")]
    [InlineData(ClientLevel.Folder, null, null, 1, "Ops")]
    [InlineData(ClientLevel.List, "Acme", "Web", 3, "Web")]
    public void ProjectListDisplayName(ClientLevel level, string? folder, string? list, int siblings, string expected)
    {
        // SiblingCount drives the name. At Folder level, one sibling leaves only the folder name,
        // while two or more give "folder › list". At Space level the space name leads, and at List
        // level only the list shows.
        var project = new ProjectList
        {
            Id = "l1",
            SiblingCount = siblings,
            Location = new TaskLocation { SpaceName = "Ops", FolderName = folder, ListName = list },
        };

        Assert.Equal(expected, project.DisplayName(level));
    }

    [Theory]
    [InlineData(ClientLevel.Space, null, "Ops", null, null, null, null, "Ops", "Ops")]      // key falls back to the name
    [InlineData(ClientLevel.Folder, "s1", "Ops", null, null, "l1", "Web", "l1", "Web")]    // no folder: the list
    [InlineData(ClientLevel.Folder, "s1", "Ops", null, null, null, null, "s1", "Ops")]     // then the space
    [InlineData(ClientLevel.List, "s1", "Ops", "f1", "Acme", null, null, "f1", "Acme")]    // no list: the folder
    [InlineData(ClientLevel.List, "s1", "Ops", null, null, null, null, "_none", "Sin cliente")] // never the space
    public void ClientFallbacks(ClientLevel level, string? spaceId, string? spaceName, string? folderId,
        string? folderName, string? listId, string? listName, string key, string name)
    {
        var location = new TaskLocation
        {
            SpaceId = spaceId, SpaceName = spaceName, FolderId = folderId,
            FolderName = folderName, ListId = listId, ListName = listName,
        };

        // Key and name are compared as one tuple, so a row fails if either fallback goes wrong. At
        // List level a missing list falls back to the folder but never to the space, which leaves
        // the "_none" key.
        Assert.Equal((key, name), (location.ClientKey(level), location.ClientName(level)));
    }
}
