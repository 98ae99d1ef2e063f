// Stand-in for the company's user directory behind the identity server and the chat server: the
// people (and their groups) read from the one data file stubs/users.json, and the groups and channels
// made and joined while the program runs, in memory. A user's id is both the OIDC `sub` the identity
// stand-in signs in and the chat user id (ChatUser.Id).
using System.Text.Json;
using Telnotor.Common.Models;

namespace GarvaRio.Stubs.Servers;

/// <summary>One person of users.json.</summary>
public sealed record StubUser(Guid Id, string DisplayName, string Email, string? JobTitle, string? Department);

/// <summary>
/// One group of users.json, with the ids of its members, or one made while the program runs
/// (CreateGroup, CreateChannel). A channel is a group flagged IsChannel; in an announcement channel
/// only its creator posts. A group is never changed in place: a change replaces it in the directory.
/// </summary>
public sealed record StubGroup(Guid Id, string Name, List<Guid> Members)
{
    public string? Description { get; init; }
    public bool IsChannel { get; init; }
    public bool IsAnnouncement { get; init; }
    public Guid? CreatedBy { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    /// <summary>How many days the group's messages are kept; null: no limit of its own.</summary>
    public int? RetentionDays { get; init; }

    /// <summary>Whether <paramref name="userId"/> may post: anyone in it, in an announcement channel only its creator.</summary>
    public bool CanPost(Guid userId) => Members.Contains(userId) && (!IsAnnouncement || CreatedBy == userId);
}

/// <summary>
/// The users of users.json, fixed for the life of the program, and the groups: those of the file and
/// those made since, with their members as they now stand.
/// </summary>
public sealed class UserDirectory
{
    private sealed record UsersFile(List<StubUser> Users, List<StubGroup>? Groups);

    private readonly object _gate = new();
    private IReadOnlyList<StubGroup> _groups;

    public UserDirectory(string usersFile)
    {
        var file = JsonSerializer.Deserialize<UsersFile>(File.ReadAllText(usersFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException($"{usersFile} holds no users.");
        Users = file.Users;
        _groups = file.Groups ?? new List<StubGroup>();
        if (Users.Count == 0) throw new InvalidDataException($"{usersFile} holds no users.");
    }

    public IReadOnlyList<StubUser> Users { get; }
    /// <summary>The groups as they stand now; a later change does not alter a list already handed out.</summary>
    public IReadOnlyList<StubGroup> Groups
    {
        get { lock (_gate) return _groups; }
    }

    /// <summary>The user with this id (any GUID spelling), or null.</summary>
    public StubUser? Find(string? id) =>
        Guid.TryParse(id, out var guid) ? Users.FirstOrDefault(u => u.Id == guid) : null;

    /// <summary>The user named by id or email, the way the SignInAs setting names one.</summary>
    public StubUser? FindByIdOrEmail(string idOrEmail) =>
        Find(idOrEmail) ?? Users.FirstOrDefault(u => string.Equals(u.Email, idOrEmail, StringComparison.OrdinalIgnoreCase));

    public StubGroup? FindGroup(string? id) =>
        Guid.TryParse(id, out var guid) ? Groups.FirstOrDefault(g => g.Id == guid) : null;

    public IEnumerable<StubGroup> GroupsOf(Guid userId) => Groups.Where(g => g.Members.Contains(userId));

    public void AddGroup(StubGroup group)
    {
        lock (_gate) _groups = _groups.Append(group).ToList();
    }

    /// <summary>Adds the member; false when there is no such group or they are in it already.</summary>
    public bool AddMember(Guid groupId, Guid userId) =>
        ChangeMembers(groupId, members => members.Contains(userId) ? null : members.Append(userId).ToList());

    /// <summary>Takes the member out; false when there is no such group or they are not in it.</summary>
    public bool RemoveMember(Guid groupId, Guid userId) =>
        ChangeMembers(groupId, members => members.Contains(userId) ? members.Where(m => m != userId).ToList() : null);

    /// <summary>Replaces the group by one with the members <paramref name="change"/> gives; null from it changes nothing.</summary>
    private bool ChangeMembers(Guid groupId, Func<List<Guid>, List<Guid>?> change)
    {
        lock (_gate)
        {
            var group = _groups.FirstOrDefault(g => g.Id == groupId);
            if (group is null || change(group.Members) is not { } members) return false;
            var changed = group with { Members = members };
            _groups = _groups.Select(g => g.Id == groupId ? changed : g).ToList();
            return true;
        }
    }

    /// <summary>The user as the chat client's model carries it.</summary>
    public static ChatUser ToChatUser(StubUser user) => new()
    {
        Id = user.Id,
        DisplayName = user.DisplayName,
        Email = user.Email,
        JobTitle = user.JobTitle,
        Department = user.Department,
    };

    /// <summary>A group as a row of the chat list (ChatUser with IsGroup), as <paramref name="viewer"/> sees it.</summary>
    public static ChatUser ToChatUser(StubGroup group, Guid viewer) => new()
    {
        Id = group.Id,
        DisplayName = group.Name,
        Email = $"group_{group.Id}@internal",
        IsGroup = true,
        IsChannel = group.IsChannel,
        IsAnnouncement = group.IsAnnouncement,
        CanPost = group.CanPost(viewer),
        CreatedAt = group.CreatedAt,
    };
}
