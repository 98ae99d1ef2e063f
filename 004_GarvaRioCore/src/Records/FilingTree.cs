/*
 * Build turns master data and an optional list of recent lookups into a plain tree of
 * FilingTreeNode values under one root, with one area node per group. FilingLocationNode then
 * wraps that tree recursively, one wrapper per node, and adds picker state that raises
 * PropertyChanged so a bound view can refresh. The wrapper builds its Children once in its
 * constructor, so nodes added to the FilingTreeNode tree afterwards don't appear in it. Both types
 * offer a depth-first Flatten for walking every node.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace GarvaRio.Core.Records;

// A node of the filing location picker, wrapping a FilingTreeNode with the
// picker's own state (expanded, already filed, selected).
public class FilingLocationNode : INotifyPropertyChanged {
	bool _isExpanded;
	bool _isAlreadyFiled;
	bool _isSelected;

	public List<FilingLocationNode> Children { get; } = new List<FilingLocationNode>();

	/// <summary>
	/// The whole subtree is wrapped eagerly, each level one deeper than its parent; a null parent
	/// marks the top, where ExpandAncestors stops.
	/// </summary>
	public FilingLocationNode(FilingTreeNode node, int depth, FilingLocationNode parent) {
		Node = node;
		Depth = depth;
		Parent = parent;
		foreach (FilingTreeNode child in node.Children)
			Children.Add(new FilingLocationNode(child, depth + 1, this));
	}

	public FilingTreeNode Node { get; }
	public FilingLocationNode Parent { get; }
	public int Depth { get; }
	public string Name => Node.Name;

	public string Kind => Node.Kind;
	/// <summary>
	/// Root and area nodes are created in Build without a Path, so for them this falls back to the
	/// name.
	/// </summary>
	public string Path => Node.Path ?? Node.Name;
	public Guid? Id => Node.Id;
	public Guid? WorkspaceId => Node.WorkspaceId;

	public bool CanFile => Node.CanFile;

	public bool HasChildren => Children.Count > 0;

	public int Count => Node.Count;

	/// <summary>
	/// Fourteen units per level, so a node at depth 3 is indented by 42.
	/// </summary>
	public double Indent => Depth * 14;

	/// <summary>
	/// Any kind not listed gets the folder icon, and a workspace the user can't file into shows a
	/// lock instead.
	/// </summary>
	public string Icon => Kind switch {
		"Root"            => "person",
		"Recycle"         => "delete",
		"Collection"      => "collection",
		"Folder"          => "folder",
		"Recent" or "Lookup" => "history",
		"Area"            => "area",
		"Workspace"       => CanFile ? "workspace" : "lock",
		_                 => "folder"
	};

	public bool IsExpanded {
		get => _isExpanded;
		// ExpanderGlyph is derived from this flag, so both notifications are raised; the equality
		// check keeps a repeated assignment from raising either.
		set { if (_isExpanded == value) return; _isExpanded = value; OnPropertyChanged(); OnPropertyChanged(nameof(ExpanderGlyph)); }
	}

	/// <summary>
	/// Leaves get an empty glyph, so no expander is drawn for them.
	/// </summary>
	public string ExpanderGlyph => HasChildren ? (IsExpanded ? "▾" : "▸") : string.Empty;

	public bool IsAlreadyFiled {
		get => _isAlreadyFiled;
		// IsSelectableTarget depends on this flag and gets its own notification; CanFile comes
		// from the wrapped node and never raises one.
		set { if (_isAlreadyFiled != value) { _isAlreadyFiled = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsSelectableTarget)); } }
	}

	public bool IsSelectableTarget => CanFile && !IsAlreadyFiled;

	public bool IsSelected {
		get => _isSelected;
		set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(); }
	}

	// This node followed by all its descendants, depth first.
	public IEnumerable<FilingLocationNode> Flatten() {
		yield return this;
		foreach (FilingLocationNode child in Children)
			foreach (FilingLocationNode node in child.Flatten())
				yield return node;
	}

	/// <summary>
	/// Opens every level above this node so it becomes visible, leaving the node's own expansion
	/// unchanged.
	/// </summary>
	public void ExpandAncestors() {
		for (var parent = Parent; parent != null; parent = parent.Parent)
			parent.IsExpanded = true;
	}

	public event PropertyChangedEventHandler PropertyChanged;
	void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

// Builds the tree of filing locations from the master data.
public static class FilingTreeBuilder {
	/// <summary>
	/// Build names the recent, lookups and collections areas with these exact strings.
	/// </summary>
	public const string AreaRecent = "Recent Filing Locations";

	public const string AreaFavourites = "Favourite";

	public const string AreaPublic = "Public";

	public const string AreaPrivate = "Private";

	public const string AreaLookups = "Recent Lookups";
	public const string AreaCollections = "Collections";

	// The root holds one area each for recent locations, favourite, public
	// and private workspaces, recent lookups and collections.
	public static FilingTreeNode Build(MasterDataDto data, string userName, IReadOnlyList<RecentLocationDto> recentLookups = null) {
		// The plural feeds the names of the favourite, public, private and archived areas.
		string plural = Plural(data.WorkspaceWord);

		var root = new FilingTreeNode {
			Kind  = "Root",
			Name  = string.IsNullOrWhiteSpace(userName) ? "My filing" : userName,
			CanFile = false
		};

		// The ten most recently used locations the user can still file into.
		var recentGroup = new FilingTreeNode { Kind = "Area", Name = AreaRecent, CanFile = false };
		// Sorting and Take(10) happen before the filter, so skipped entries aren't replaced: ten
		// recent entries with two in unfileable or missing workspaces show eight.
		foreach (RecentLocationDto recent in data.RecentLocations.OrderByDescending(x => x.LastUsedAt).Take(10)) {
			WorkspaceDto workspace = data.Workspace(recent.WorkspaceId);
			if (workspace == null || !workspace.CanFile)
				continue;
			// A recent entry without a folder stands for the workspace itself, and Id then holds
			// the workspace id.
			recentGroup.Children.Add(new FilingTreeNode {
				Kind        = recent.FolderId == null ? "Workspace" : "Folder",
				Id          = recent.FolderId ?? recent.WorkspaceId,
				WorkspaceId = recent.WorkspaceId,
				Name        = string.IsNullOrWhiteSpace(recent.Path)
				                  ? data.PathOf(recent.WorkspaceId, recent.FolderId)
				                  : recent.Path,
				Path        = data.PathOf(recent.WorkspaceId, recent.FolderId),
				CanFile      = true
			});
		}
		root.Children.Add(recentGroup);

		var favourites = new FilingTreeNode { Kind = "Area", Name = $"Favourite {plural}", CanFile = false };
		// Favourites are taken regardless of access type or status, so a favourite may also appear
		// under Public, Private or Archived.
		foreach (WorkspaceDto workspace in data.Workspaces.Where(x => x.IsFavourite).OrderBy(x => x.Name))
			favourites.Children.Add(WorkspaceNode(data, workspace));
		root.Children.Add(favourites);

		var publicGroup = new FilingTreeNode { Kind = "Area", Name = $"Public {plural}", CanFile = false };
		// Only open non-private workspaces are public; an archived public workspace is listed
		// under Archived instead.
		foreach (WorkspaceDto workspace in data.Workspaces
				.Where(x => x.AccessType != WorkspaceAccessType.Private && x.Status == WorkspaceStatus.Open)
				.OrderBy(x => x.Name))
			publicGroup.Children.Add(WorkspaceNode(data, workspace));
		root.Children.Add(publicGroup);

		// Private holds the recycle bin, the archived workspaces and the
		// private workspaces that aren't archived.

		var privateGroup = new FilingTreeNode { Kind = "Area", Name = $"Private {plural}", CanFile = false };
		privateGroup.Children.Add(new FilingTreeNode { Kind = "Recycle", Name = "Recycle", CanFile = false });
		// This nested area is not a direct child of the root, so the count fallback at the end of
		// Build never reaches it.
		var archivedGroup = new FilingTreeNode { Kind = "Area", Name = $"Archived {plural}", CanFile = false };
		foreach (WorkspaceDto workspace in data.Workspaces.Where(x => x.Status == WorkspaceStatus.Archived).OrderBy(x => x.Name))
			archivedGroup.Children.Add(WorkspaceNode(data, workspace));
		privateGroup.Children.Add(archivedGroup);
		foreach (WorkspaceDto workspace in data.Workspaces
				.Where(x => x.AccessType == WorkspaceAccessType.Private && x.Status != WorkspaceStatus.Archived)
				.OrderBy(x => x.Name))
			privateGroup.Children.Add(WorkspaceNode(data, workspace));
		root.Children.Add(privateGroup);

		// Up to ten recent lookups whose workspace still exists.

		var lookupGroup = new FilingTreeNode { Kind = "Area", Name = AreaLookups, CanFile = false };
		// Lookups keep the caller's order and aren't sorted; unlike recent locations, an
		// unfileable workspace is kept here with CanFile set from it.
		foreach (RecentLocationDto recent in (recentLookups ?? Array.Empty<RecentLocationDto>()).Take(10)) {
			WorkspaceDto workspace = data.Workspace(recent.WorkspaceId);
			if (workspace == null)
				continue;
			lookupGroup.Children.Add(new FilingTreeNode {
				Kind        = "Lookup",
				Id          = recent.FolderId ?? recent.WorkspaceId,
				WorkspaceId = recent.WorkspaceId,
				Name        = string.IsNullOrWhiteSpace(recent.Path)
				                  ? data.PathOf(recent.WorkspaceId, recent.FolderId)
				                  : recent.Path,
				Path        = data.PathOf(recent.WorkspaceId, recent.FolderId),
				CanFile      = workspace.CanFile
			});
		}
		root.Children.Add(lookupGroup);

		// One node per collection, holding its workspaces.
		
		var collections = new FilingTreeNode { Kind = "Area", Name = AreaCollections, CanFile = false };
		// Collections are ordered by SortOrder first, with Name breaking ties.
		foreach (CollectionDto collection in data.Collections.OrderBy(x => x.SortOrder).ThenBy(x => x.Name)) {
			var collectionNode = new FilingTreeNode {
				Kind    = "Collection",
				Id      = collection.Id,
				Name    = collection.Name,
				CanFile = false
			};
			foreach (WorkspaceDto workspace in data.Workspaces.Where(x => x.CollectionId == collection.Id).OrderBy(x => x.Name))
				collectionNode.Children.Add(WorkspaceNode(data, workspace));
			// A collection's count is the number of its workspaces, so the fallback below leaves
			// it alone unless that number is zero.
			collectionNode.Count = collectionNode.Children.Count;
			collections.Children.Add(collectionNode);
		}
		root.Children.Add(collections);

		// Areas without a count of their own show their number of children.

		foreach (FilingTreeNode node in root.Children)
			if (node.Count == 0)
				node.Count = node.Children.Count;

		// Each area's count reflects only the entries that survived filtering, not the size of the
		// source list.
		return root;
	}

	// One workspace with its whole folder structure.

	static FilingTreeNode WorkspaceNode(MasterDataDto data, WorkspaceDto w) {
		// A workspace's CanFile is copied onto every folder below it.
		var node = new FilingTreeNode {
			Kind        = "Workspace",
			Id          = w.Id,
			WorkspaceId = w.Id,
			Name        = w.Name,
			Path        = data.PathOf(w.Id),
			CanFile      = w.CanFile
		};
		// The workspace's folders are picked out once and reused at every level of the recursion.
		var folders = data.Folders.Where(f => f.WorkspaceId == w.Id).ToList();
		AddChildFolders(node, folders, null, w, data);
		// The count covers folders at every depth, not just direct children: two top folders with
		// three subfolders each give 8.
		node.Count = folders.Count;
		return node;
	}

	/// <summary>
	/// Starts from a null parent id for the top level and recurses by folder id, sorting siblings
	/// by name; a folder whose ParentId matches no folder in the list is never reached.
	/// </summary>
	static void AddChildFolders(FilingTreeNode parent, List<FolderDto> folders, Guid? parentId, WorkspaceDto w, MasterDataDto data) {
		foreach (var folder in folders.Where(x => x.ParentId == parentId).OrderBy(x => x.Name)) {
			var node = new FilingTreeNode {
				Kind        = "Folder",
				Id          = folder.Id,
				WorkspaceId = w.Id,
				Name        = folder.Name,
				Path        = data.PathOf(w.Id, folder.Id),
				CanFile      = w.CanFile
			};
			AddChildFolders(node, folders, folder.Id, w, data);
			parent.Children.Add(node);
		}
	}

	// The plural of the workspace word, "Workspaces" when there is none.

	static string Plural(string word) {
		// Examples: "Matter" gives "Matters", "Box" gives "Boxes", "Library" gives "Libraries" and
		// "Day" gives "Days".
		if (string.IsNullOrWhiteSpace(word))
			return "Workspaces";
		if (word.EndsWith('s') || word.EndsWith('x') || word.EndsWith("ch", StringComparison.OrdinalIgnoreCase)
			|| word.EndsWith("sh", StringComparison.OrdinalIgnoreCase))
			return word + "es";
		// The length check guards word[^2], so a lone "y" becomes "ys".
		if (word.Length > 1 && word.EndsWith('y') && !"aeiou".Contains(char.ToLowerInvariant(word[^2])))
			return word[..^1] + "ies";
		return word + "s";
	}

	// The node followed by all its descendants, depth first.

	public static IEnumerable<FilingTreeNode> Flatten(FilingTreeNode node) {
		// Same pre-order as FilingLocationNode.Flatten, for the raw tree before it is wrapped.
		yield return node;
		foreach (FilingTreeNode child in node.Children)
			foreach (FilingTreeNode descendant in Flatten(child))
				yield return descendant;
	}
}
