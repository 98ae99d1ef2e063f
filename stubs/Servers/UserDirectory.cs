// Stand-in for the company's user directory behind the identity server and the chat server: the
// people (and their groups) read from the one data file stubs/users.json. A user's id is both the
// OIDC `sub` the identity stand-in signs in and the chat user id (ChatUser.Id).
using System.Text.Json;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

/// <summary>One person of users.json.</summary>
public sealed record StubUser(Guid Id, string DisplayName, string Email, string? JobTitle, string? Department);

/// <summary>One group of users.json, with the ids of its members.</summary>
public sealed record StubGroup(Guid Id, string Name, List<Guid> Members);

/// <summary>The users and groups of users.json, fixed for the life of the program.</summary>
public sealed class UserDirectory
{
    private sealed record UsersFile(List<StubUser> Users, List<StubGroup>? Groups);

    public UserDirectory(string usersFile)
    {
        var file = JsonSerializer.Deserialize<UsersFile>(File.ReadAllText(usersFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException($"{usersFile} holds no users.");
        Users = file.Users;
        Groups = file.Groups ?? new List<StubGroup>();
        if (Users.Count == 0) throw new InvalidDataException($"{usersFile} holds no users.");
    }

    public IReadOnlyList<StubUser> Users { get; }
    public IReadOnlyList<StubGroup> Groups { get; }

    /// <summary>The user with this id (any GUID spelling), or null.</summary>
    public StubUser? Find(string? id) =>
        Guid.TryParse(id, out var guid) ? Users.FirstOrDefault(u => u.Id == guid) : null;

    /// <summary>The user named by id or email, the way the SignInAs setting names one.</summary>
    public StubUser? FindByIdOrEmail(string idOrEmail) =>
        Find(idOrEmail) ?? Users.FirstOrDefault(u => string.Equals(u.Email, idOrEmail, StringComparison.OrdinalIgnoreCase));

    public StubGroup? FindGroup(string? id) =>
        Guid.TryParse(id, out var guid) ? Groups.FirstOrDefault(g => g.Id == guid) : null;

    public IEnumerable<StubGroup> GroupsOf(Guid userId) => Groups.Where(g => g.Members.Contains(userId));

    /// <summary>The user as the chat client's model carries it.</summary>
    public static ChatUser ToChatUser(StubUser user) => new()
    {
        Id = user.Id,
        DisplayName = user.DisplayName,
        Email = user.Email,
        JobTitle = user.JobTitle,
        Department = user.Department,
    };

    /// <summary>A group as a row of the chat list (ChatUser with IsGroup).</summary>
    public static ChatUser ToChatUser(StubGroup group) => new()
    {
        Id = group.Id,
        DisplayName = group.Name,
        IsGroup = true,
    };
}
