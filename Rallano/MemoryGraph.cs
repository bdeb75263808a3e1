/*
 * Builds, reshapes and lays out a graph of project nodes and document nodes for drawing. A graph
 * comes either from document records (FromDocuments) or from JSON (Parse), both yielding
 * MemoryGraphData with project nodes linked to their documents. ProjectView collapses the
 * documents of unexpanded projects into their project node and merges the rerouted links,
 * FilterKinds hides document kinds, and Layout assigns canvas positions with a force simulation.
 * Layout seeds positions and rest lengths from salted FNV hashes of node ids, so the same ids
 * always start from the same places. The methods are static and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
namespace Rallano;
internal static class MemoryGraph
{
    /// <summary>
    /// Keeps undated documents, plus dated ones inside the last `hours` hours, then removes
    /// duplicates and drops documents with a blank project. Each project becomes one node linked to
    /// each of its documents.
    /// </summary>
    public static MemoryGraphData FromDocuments(IEnumerable<MemoryDocument> documents, int? hours = null)
    {
        // A null, zero or negative `hours` sets the cutoff to MinValue, which keeps every
        // document; hours = 24 keeps anything from the last day.
        var cutoff = hours is > 0 ? DateTimeOffset.UtcNow.AddHours(-hours.Value) : DateTimeOffset.MinValue;
        // The date filter runs before duplicate removal, so when the first copy of an id is too
        // old, a later in-window copy with the same id survives. Duplicates are keyed by Id, or by
        // Path when Id is empty, ignoring case.
        var visible = documents
            .Where(document => document.When == DateTimeOffset.MinValue || document.When >= cutoff)
            .GroupBy(document => document.Id.Length > 0 ? document.Id : document.Path, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Where(document => !string.IsNullOrWhiteSpace(document.Project)).ToList();
        var nodes = new List<MemoryGraphNode>();
        var links = new List<MemoryGraphLink>();
        // Projects are grouped ignoring case, so "Alpha" and "alpha" share one node whose name is
        // the first spelling seen.
        foreach (var group in visible.GroupBy(document => document.Project, StringComparer.OrdinalIgnoreCase))
        {
            var projectId = "project:" + group.Key;
            var projectDocuments = group.ToList();
            // A project node's Degree is the number of its documents, which matches the number of
            // links added for it below.
            nodes.Add(new() { Id = projectId, Type = "project", Project = group.Key, Title = group.Key, Degree = projectDocuments.Count });
            foreach (var document in projectDocuments)
            {
                // Uses the same Id-or-Path key as the duplicate removal, so node ids are unique
                // within a project.
                var id = document.Id.Length > 0 ? document.Id : document.Path;
                // Type is left empty, so IsProject is false for these nodes. Undated documents get
                // an empty PublishedAt instead of a MinValue timestamp, and Degree is 1 because
                // each document gets exactly one link, to its project.
                nodes.Add(new()
                {
                    Id = id,
                    Kind = document.Kind,
                    Project = document.Project,
                    Title = document.Title.Length > 0 ? document.Title : id,
                    PublishedAt = document.When == DateTimeOffset.MinValue ? "" : document.When.ToString("O"),
                    SourceType = document.Origin.ToString().ToLowerInvariant(),
                    Degree = 1
                });
                links.Add(new() { Source = projectId, Target = id, Type = "project", Reason = "Project document", Weight = 1 });
            }
        }
        // Documents counts the surviving records, and Projects counts the project nodes built
        // above.
        return new() { Nodes = nodes, Links = links, Documents = visible.Count, Projects = nodes.Count(node => node.IsProject), LinkCount = links.Count };
    }
    /// <summary>
    /// Reads a graph from JSON without throwing on bad input. Null or blank text, a non-object root
    /// and malformed JSON all give an empty graph, and only JsonException is caught.
    /// </summary>
    public static MemoryGraphData Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return new();
            var nodes = new List<MemoryGraphNode>();
            var links = new List<MemoryGraphLink>();
            if (root.TryGetProperty("nodes", out var rawNodes) && rawNodes.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in rawNodes.EnumerateArray())
                {
                    // Text returns "" for a missing or non-string id, so a numeric "id": 5 leaves
                    // the row out.
                    var id = Text(row, "id");
                    if (id.Length == 0) continue;
                    nodes.Add(new()
                    {
                        Id = id,
                        Type = Text(row, "type", "document"),
                        Kind = Text(row, "kind"),
                        Project = Text(row, "project"),
                        Title = Text(row, "title", id),
                        PublishedAt = Text(row, "published_at"),
                        Author = Text(row, "author_name"),
                        Status = Text(row, "status"),
                        Confidence = Text(row, "confidence"),
                        SourceType = Text(row, "source_type", Text(row, "sourceType")),
                        SourceFile = Text(row, "source_file", Text(row, "sourceFile")),
                        SourceJobId = Text(row, "source_job_id", Text(row, "sourceJobId")),
                        SupersededBy = Text(row, "superseded_by", Text(row, "supersededBy")),
                        Stale = Flag(row, "stale"),
                        Pinned = Flag(row, "pinned"),
                        Degree = Number(row, "degree")
                    });
                }
            }
            // Links are kept only when both endpoints match a parsed node id exactly, so a link to
            // a skipped node is dropped as well.
            var ids = nodes.Select(node => node.Id).ToHashSet(StringComparer.Ordinal);
            if (root.TryGetProperty("links", out var rawLinks) && rawLinks.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in rawLinks.EnumerateArray())
                {
                    var source = Text(row, "source");
                    var target = Text(row, "target");
                    if (ids.Contains(source) && ids.Contains(target)) links.Add(new() { Source = source, Target = target, Type = Text(row, "type"), Reason = Text(row, "reason"), Weight = Decimal(row, "weight") });
                }
            }
            // These counts start from the parsed nodes and links. A "stats" object can override
            // each one separately, and any field that is missing or not an Int32 keeps the
            // computed value.
            var documents = nodes.Count(node => !node.IsProject);
            var projects = nodes.Count(node => node.IsProject);
            var linkCount = links.Count;
            if (root.TryGetProperty("stats", out var stats) && stats.ValueKind == JsonValueKind.Object)
            {
                documents = Number(stats, "documents", documents);
                projects = Number(stats, "projects", projects);
                linkCount = Number(stats, "links", linkCount);
            }
            return new() { Nodes = nodes, Links = links, Documents = documents, Projects = projects, LinkCount = linkCount };
        }
        catch (JsonException) { return new(); }
    }
    /// <summary>
    /// Projects are drawn at 22, documents with three or more links at 12, and the other documents
    /// at 8.
    /// </summary>
    public static double NodeDiameter(MemoryGraphNode node) => node.IsProject ? 22 : node.Degree >= 3 ? 12 : 8;
    /// <summary>
    /// Project labels appear from zoom 0.34 upward and document labels from 1.65 upward. A
    /// contextual node, for example a selected one, shows its label at any zoom.
    /// </summary>
    public static bool ShowLabel(MemoryGraphNode node, double zoom, bool contextual) => node.IsProject ? zoom >= .34 || contextual : contextual || zoom >= 1.65;
    /// <summary>
    /// Grows with the square root of the number of children: 4 children give 42 + 2·13 = 68, and 9
    /// children give 81. An empty project gives 0.
    /// </summary>
    public static double ClusterRadius(int childCount) => childCount <= 0 ? 0 : 42 + Math.Sqrt(childCount) * 13;
    /// <summary>
    /// Returns the ids one link away in either direction, using exact string comparison. A
    /// self-link on `id` adds `id` itself.
    /// </summary>
    public static IReadOnlySet<string> Neighborhood(MemoryGraphData graph, string? id)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(id)) return result;
        foreach (var link in graph.Links)
        {
            if (link.Source == id) result.Add(link.Target);
            else if (link.Target == id) result.Add(link.Source);
        }
        return result;
    }
    /// <summary>
    /// Finds the projects that are not expanded yet but contain a document matching the query, so
    /// they can be expanded to show the match. Whether project names match the expanded set depends
    /// on that set's comparer, and the result has one entry per project, ignoring case.
    /// </summary>
    public static IReadOnlyList<string> ProjectsToReveal(MemoryGraphData graph, IReadOnlySet<string> expanded, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return [];
        return graph.Nodes.Where(node => !node.IsProject && node.Project.Length > 0 && !expanded.Contains(node.Project) && Matches(node, query)).Select(node => node.Project).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
    /// <summary>
    /// Runs a force simulation and returns a position for each node id. Nodes found in `seed` start
    /// at their seeded point. When `mobile` is given, only those ids move and the run is shorter
    /// and gentler, which suits updating an existing layout.
    /// </summary>
    public static IReadOnlyDictionary<string, MemoryGraphPoint> Layout(MemoryGraphData graph, double width = 1600, double height = 1000, IReadOnlyDictionary<string, MemoryGraphPoint>? seed = null, IReadOnlySet<string>? mobile = null)
    {
        var nodes = graph.Nodes.ToList();
        var result = new Dictionary<string, MemoryGraphPoint>(StringComparer.Ordinal);
        if (nodes.Count == 0) return result;
        var indices = new Dictionary<string, int>(StringComparer.Ordinal);
        // If two nodes share an id, the later index wins here, and the later position wins in the
        // result as well.
        for (var index = 0; index < nodes.Count; index++) indices[nodes[index].Id] = index;
        var x = new double[nodes.Count]; var y = new double[nodes.Count]; var move = new bool[nodes.Count]; var seeded = new bool[nodes.Count];
        var childCount = nodes.Where(node => !node.IsProject && node.Project.Length > 0).GroupBy(node => node.Project, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        var projectIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Maps each project name to the index of its project node, so documents can find their
        // parent.
        for (var index = 0; index < nodes.Count; index++) if (nodes[index].IsProject && nodes[index].Project.Length > 0) projectIndex[nodes[index].Project] = index;
        for (var index = 0; index < nodes.Count; index++)
        {
            var node = nodes[index];
            move[index] = mobile is null || mobile.Contains(node.Id);
            // Unseeded projects and documents without a project start in the middle 40% of each
            // axis. With width 1600, x falls between 480 and 1120.
            if (seed is not null && seed.TryGetValue(node.Id, out var point)) { x[index] = point.X; y[index] = point.Y; seeded[index] = true; }
            else if (node.IsProject || node.Project.Length == 0) { x[index] = width * (.3 + .4 * Hash01(node.Id, 1)); y[index] = height * (.3 + .4 * Hash01(node.Id, 2)); }
        }
        // Runs as a second pass because a document's start position depends on its parent's
        // position, and the parent may come later in the list.
        for (var index = 0; index < nodes.Count; index++)
        {
            var node = nodes[index];
            if (!node.IsProject && node.Project.Length > 0 && (seed is null || !seed.ContainsKey(node.Id)))
            {
                // A document whose project has no node is scattered inside an 80-pixel margin, and
                // Math.Max keeps that range positive on small canvases. Otherwise the document
                // goes on a hashed angle around its parent, at 0.48 to 1.0 times the cluster
                // radius, so 32.6 to 68 pixels for 4 children.
                if (!projectIndex.TryGetValue(node.Project, out var parent)) { x[index] = 80 + Hash01(node.Id, 1) * Math.Max(40, width - 160); y[index] = 80 + Hash01(node.Id, 2) * Math.Max(40, height - 160); }
                else { var angle = Hash01(node.Id, 3) * Math.PI * 2; var radius = ClusterRadius(childCount.GetValueOrDefault(node.Project)) * (.48 + Hash01(node.Id, 4) * .52); x[index] = x[parent] + Math.Cos(angle) * radius; y[index] = y[parent] + Math.Sin(angle) * radius; }
            }
        }
        // In three passes, each link between two unseeded projects moves them 16% toward each
        // other, and the right node uses the left node's already-updated value. With left at 0 and
        // right at 100, left moves to 16 and right to 84 + 2.56 = 86.56.
        for (var pass = 0; pass < 3; pass++) foreach (var link in graph.Links) if (indices.TryGetValue(link.Source, out var left) && indices.TryGetValue(link.Target, out var right) && nodes[left].IsProject && nodes[right].IsProject && !seeded[left] && !seeded[right]) { x[left] = x[left] * .84 + x[right] * .16; y[left] = y[left] * .84 + y[right] * .16; x[right] = x[right] * .84 + x[left] * .16; y[right] = y[right] * .84 + y[left] * .16; }
        // The step is the largest move a node can make in one iteration, and it shrinks by 10%
        // each iteration, so a full layout goes from 28 down to about 0.2.
        int iterations = mobile is null ? 48 : 20; var step = mobile is null ? 28.0 : 12.0;
        for (var iteration = 0; iteration < iterations; iteration++)
        {
            var fx = new double[nodes.Count]; var fy = new double[nodes.Count];
            // Spring force toward a rest length: a stretched link pulls the two nodes together and
            // a compressed one pushes them apart. Strong links are almost four times as stiff.
            // Only movable ends receive force, and the pair is skipped when neither end can move.
            void Attract(int left, int right, bool strong)
            {
                if (left < 0 || right < 0 || left == right || (!move[left] && !move[right])) return;
                var dx = x[right] - x[left]; var dy = y[right] - y[left]; var distance = Math.Sqrt(dx * dx + dy * dy);
                // Skips near-coincident pairs to avoid dividing by a distance close to zero.
                if (distance < .01) return;
                var rest = RestLength(nodes[left].Id, nodes[right].Id, strong); var pull = (distance - rest) * (strong ? .045 : .012);
                var vx = dx / distance * pull; var vy = dy / distance * pull;
                if (move[left]) { fx[left] += vx; fy[left] += vy; }
                if (move[right]) { fx[right] -= vx; fy[right] -= vy; }
            }
            // Buckets the nodes into a 96-pixel grid so repulsion only compares each node with the
            // 3×3 cells around it, not with every other node.
            var buckets = new Dictionary<(int X, int Y), List<int>>();
            const double cellSize = 96; for (var index = 0; index < nodes.Count; index++) { var key = ((int)Math.Floor(x[index] / cellSize), (int)Math.Floor(y[index] / cellSize)); if (!buckets.TryGetValue(key, out var list)) buckets[key] = list = []; list.Add(index); }
            for (var index = 0; index < nodes.Count; index++)
            {
                // Fixed nodes get no force here, but they stay in the buckets and still push
                // movable nodes away.
                if (!move[index]) continue; var cellX = (int)Math.Floor(x[index] / cellSize); var cellY = (int)Math.Floor(y[index] / cellSize);
                for (var offsetX = -1; offsetX <= 1; offsetX++) for (var offsetY = -1; offsetY <= 1; offsetY++)
                {
                    if (!buckets.TryGetValue((cellX + offsetX, cellY + offsetY), out var nearby)) continue;
                    foreach (var other in nearby)
                    {
                        if (other == index) continue; var dx = x[index] - x[other]; var dy = y[index] - y[other]; var distance = Math.Sqrt(dx * dx + dy * dy);
                        // For overlapping nodes, gives a hashed direction and a small distance so
                        // they separate in a repeatable way instead of dividing by zero.
                        if (distance < .01) { dx = Hash01(nodes[index].Id, 8) - .5; dy = Hash01(nodes[index].Id, 9) - .5; distance = .2; }
                        var sameCluster = !nodes[index].IsProject && !nodes[other].IsProject && nodes[index].Project.Length > 0 && nodes[index].Project.Equals(nodes[other].Project, StringComparison.OrdinalIgnoreCase);
                        // Minimum gaps are 16+16+14 = 46 for two documents of the same project and
                        // 16+34+10 = 60 for a document next to a project. Pairs farther apart than
                        // 210 that are not overlapping are ignored.
                        var minimum = Radius(nodes[index]) + Radius(nodes[other]) + (sameCluster ? 14 : 10); if (distance > 210 && distance >= minimum) continue;
                        // Overlaps get a linear push, for example (46 − 30)·0.68 = 10.88 for two
                        // same-project documents 30 apart. Otherwise the push falls off with the
                        // square of the distance: 720/60² = 0.2.
                        var force = distance < minimum ? (minimum - distance) * .68 : (sameCluster ? 720.0 : 420.0) / (distance * distance); fx[index] += dx / distance * force; fy[index] += dy / distance * force;
                    }
                }
            }
            // A link is strong when it joins a project to a document or two documents of the same
            // project. Links between projects, and between documents of different projects, are
            // weak.
            foreach (var link in graph.Links) if (indices.TryGetValue(link.Source, out var left) && indices.TryGetValue(link.Target, out var right)) { var strong = nodes[left].IsProject != nodes[right].IsProject || (!nodes[left].IsProject && !nodes[right].IsProject && nodes[left].Project.Equals(nodes[right].Project, StringComparison.OrdinalIgnoreCase)); Attract(left, right, strong); }
            // Each document with a parent project is pulled toward a ring around it at a hashed
            // 0.52 to 1.0 times the cluster radius. The pull doubles once the document is more
            // than 1.18 radii away, and it turns negative, pushing outward, when the document is
            // inside its ring.
            for (var index = 0; index < nodes.Count; index++) if (!nodes[index].IsProject && projectIndex.TryGetValue(nodes[index].Project, out var project)) { var dx = x[project] - x[index]; var dy = y[project] - y[index]; var distance = Math.Sqrt(dx * dx + dy * dy);
                    if (distance < .01) continue;
                    var cluster = ClusterRadius(childCount.GetValueOrDefault(nodes[index].Project)); var radius = cluster * (.52 + Hash01(nodes[index].Id, 4) * .48); var pull = (distance - radius) * (distance > cluster * 1.18 ? .105 : .055);
                    if (move[index]) { fx[index] += dx / distance * pull; fy[index] += dy / distance * pull; } }
            // A node moves in the direction of its total force, by at most the current step, and
            // is kept 28 pixels from each canvas edge.
            for (var index = 0; index < nodes.Count; index++) if (move[index])
            {
                var magnitude = Math.Sqrt(fx[index] * fx[index] + fy[index] * fy[index]); if (magnitude < .001) continue; var distance = Math.Min(magnitude, step);
                x[index] = Math.Clamp(x[index] + fx[index] / magnitude * distance, 28, width - 28); y[index] = Math.Clamp(y[index] + fy[index] / magnitude * distance, 28, height - 28);
            }
            step *= .9;
        }
        // Only a full layout is rescaled to fit the canvas; an incremental run leaves existing
        // positions where they are.
        if (mobile is null) FitToCanvas(x, y, move, width, height);
        for (var index = 0; index < nodes.Count; index++) result[nodes[index].Id] = new(x[index], y[index]);
        return result;
    }
    /// <summary>
    /// Collision radii used for repulsion, separate from the drawn NodeDiameter.
    /// </summary>
    private static double Radius(MemoryGraphNode node) => node.IsProject ? 34 : 16;
    /// <summary>
    /// Sorts the ids first so both directions of a pair get the same length. Strong links rest
    /// between 40 and 87 pixels and weak links between 96 and 185.
    /// </summary>
    private static double RestLength(string a, string b, bool strong)
    {
        if (string.Compare(a, b, StringComparison.Ordinal) > 0) (a, b) = (b, a);
        var hash = Fnv(a + "\n" + b, strong ? 3u : 9u);
        return (strong ? 40 : 96) + hash % (strong ? 48u : 90u);
    }
    /// <summary>
    /// Keeps the low 16 bits of the hash and scales them to the range 0 to 1.
    /// </summary>
    private static double Hash01(string text, uint salt) => (Fnv(text, salt) & 65535) / 65535.0;
    /// <summary>
    /// FNV-1a over UTF-16 code units, with the salt XORed into the offset basis so each salt gives
    /// an independent value for the same text.
    /// </summary>
    private static uint Fnv(string text, uint salt) { uint hash = 2166136261 ^ salt; foreach (var character in text) { hash ^= character; hash *= 16777619; } return hash; }

    /// <summary>
    /// Builds the collapsed view: every project gets a node, documents appear only for expanded
    /// projects, and links that touch hidden documents are moved onto their project node and
    /// merged.
    /// </summary>
    public static MemoryGraphData ProjectView(MemoryGraphData graph, IReadOnlySet<string> expandedProjects)
    {
        var byId = graph.Nodes.ToDictionary(node => node.Id, StringComparer.Ordinal);
        var projects = graph.Nodes.Where(node => node.IsProject)
            .ToDictionary(node => node.Project, StringComparer.OrdinalIgnoreCase);
        // Adds a node for each project that has documents but no project node, with Degree set to
        // its document count.
        foreach (var project in graph.Nodes.Where(node => !node.IsProject && node.Project.Length > 0)
            .Select(node => node.Project).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!projects.ContainsKey(project))
            {
                var degree = graph.Nodes.Count(node => !node.IsProject &&
                    node.Project.Equals(project, StringComparison.OrdinalIgnoreCase));
                projects[project] = new() { Id = "project:" + project, Type = "project",
                    Project = project, Title = project, Degree = degree };
            }
        }
        var nodes = new Dictionary<string, MemoryGraphNode>(StringComparer.Ordinal);
        foreach (var project in projects.Values) nodes[project.Id] = project;
        // Membership follows the comparer of expandedProjects, and documents without a project
        // appear only if that set contains "".
        foreach (var document in graph.Nodes.Where(node => !node.IsProject &&
            expandedProjects.Contains(node.Project))) nodes[document.Id] = document;
        // Merges links by endpoints and type, summing their weights and counting how many were
        // merged.
        var rolledUp = new Dictionary<(string Source, string Target, string Type), (double Weight, int Count)>(
            new ProjectLinkKeyComparer());
        // Sorting the endpoints merges A→B with B→A, and a link that would start and end on the
        // same node is dropped.
        void Add(string source, string target, string type, double weight, int count)
        {
            if (source == target) return;
            if (string.Compare(source, target, StringComparison.Ordinal) > 0) (source, target) = (target, source);
            var key = (source, target, type);
            if (rolledUp.TryGetValue(key, out var value))
                rolledUp[key] = (value.Weight + weight, value.Count + count);
            else rolledUp[key] = (weight, count);
        }
        foreach (var link in graph.Links)
        {
            if (!byId.TryGetValue(link.Source, out var source) || !byId.TryGetValue(link.Target, out var target)) continue;
            // A project-to-document link is kept only while its document is visible.
            if (source.IsProject || target.IsProject)
            {
                var documentId = source.IsProject ? link.Target : link.Source;
                if (nodes.ContainsKey(documentId)) Add(link.Source, link.Target, "project", link.Weight, 1);
                continue;
            }
            var sourceVisible = nodes.ContainsKey(source.Id); var targetVisible = nodes.ContainsKey(target.Id);
            // A link between two visible documents keeps its type. A link between different
            // projects moves each hidden end to its project node with the type "relationship" and
            // a weight of at least 0.25, so weight 0.1 from a hidden document in P to a visible b
            // gives project:P–b at 0.25. Same-project links with a hidden end are dropped.
            if (sourceVisible && targetVisible) Add(source.Id, target.Id, link.Type, link.Weight, 1);
            else if (!string.IsNullOrWhiteSpace(source.Project) && !string.IsNullOrWhiteSpace(target.Project) && !source.Project.Equals(target.Project, StringComparison.OrdinalIgnoreCase))
                Add(sourceVisible ? source.Id : projects[source.Project].Id, targetVisible ? target.Id : projects[target.Project].Id,
                    "relationship", Math.Max(link.Weight, .25), 1);
        }
        // Reason reports the number of merged links, so three rerouted links between the same pair
        // read "3 relationships".
        var links = rolledUp.Select(row => new MemoryGraphLink { Source = row.Key.Source,
            Target = row.Key.Target, Type = row.Key.Type, Weight = row.Value.Weight,
            Reason = row.Value.Count == 1 ? "1 relationship" : $"{row.Value.Count} relationships" }).ToList();
        // Documents is carried over from the input, while Projects includes any project nodes
        // added here.
        return new() { Nodes = nodes.Values.ToList(), Links = links,
            Documents = graph.Documents, Projects = projects.Count, LinkCount = links.Count };
    }

    /// <summary>
    /// Hides document kinds, comparing them by lowercasing both sides. Project nodes are always
    /// kept, links need both ends kept, and an empty set returns the same graph object.
    /// </summary>
    public static MemoryGraphData FilterKinds(MemoryGraphData graph, IReadOnlySet<string> hiddenKinds)
    {
        if (hiddenKinds.Count == 0) return graph;
        var hidden = new HashSet<string>(hiddenKinds.Select(kind => kind.ToLowerInvariant()), StringComparer.Ordinal);
        var nodes = graph.Nodes.Where(node => node.IsProject || !hidden.Contains(node.Kind.ToLowerInvariant())).ToList();
        var ids = nodes.Select(node => node.Id).ToHashSet(StringComparer.Ordinal);
        var links = graph.Links.Where(link => ids.Contains(link.Source) && ids.Contains(link.Target)).ToList();
        return new() { Nodes = nodes, Links = links, Documents = nodes.Count(node => !node.IsProject),
            Projects = nodes.Count(node => node.IsProject), LinkCount = links.Count };
    }

    /// <summary>
    /// Case-insensitive substring search over title, project, id, kind and author; a blank or null
    /// query matches every node.
    /// </summary>
    public static bool Matches(MemoryGraphNode node, string? query)
    {
        var needle = (query ?? "").Trim();
        if (needle.Length == 0) return true;
        return node.Title.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
               node.Project.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
               node.Id.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
               node.Kind.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
               node.Author.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns the fallback for a non-object row, a missing property or a non-string value.
    /// </summary>
    private static string Text(JsonElement row, string name, string fallback = "") => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
    /// <summary>
    /// Numbers that are not integers or that overflow Int32 fall back, so 2.5 gives the fallback.
    /// </summary>
    private static int Number(JsonElement row, string name, int fallback = 0) => row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : fallback;
    /// <summary>
    /// Only a literal JSON true counts; the string "true" gives false.
    /// </summary>
    private static bool Flag(JsonElement row, string name) => row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    private static double Decimal(JsonElement row, string name) => row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) ? number : 0;
    private static void FitToCanvas(double[] x, double[] y, bool[] move, double width, double height)
    {
        // Uniformly scales the occupied bounding box (between 0.72x and 1.35x)
        // and centers it on the canvas; only movable nodes are repositioned.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        for (var index = 0; index < x.Length; index++) { minX = Math.Min(minX, x[index]); minY = Math.Min(minY, y[index]); maxX = Math.Max(maxX, x[index]); maxY = Math.Max(maxY, y[index]); }
        // The bounding box includes fixed nodes, and each span is at least 1 so the division stays
        // finite.
        var spanX = Math.Max(1, maxX - minX); var spanY = Math.Max(1, maxY - minY);
        // On a 1600-wide canvas, a layout 2880 wide gives 1440/2880 = 0.5, which is raised to the
        // 0.72 floor.
        var scale = Math.Clamp(Math.Min((width - 160) / spanX, (height - 160) / spanY), .72, 1.35);
        var centerX = (minX + maxX) / 2; var centerY = (minY + maxY) / 2;
        for (var index = 0; index < x.Length; index++) if (move[index]) { x[index] = width / 2 + (x[index] - centerX) * scale; y[index] = height / 2 + (y[index] - centerY) * scale; }
    }
    /// <summary>
    /// Compares all three parts of the merged-link key ordinally, with a hash built from the same
    /// ordinal hashes so equal keys hash alike.
    /// </summary>
    private sealed class ProjectLinkKeyComparer : IEqualityComparer<(string, string, string)>
    {
        public bool Equals((string, string, string) x, (string, string, string) y) =>
            x.Item1.Equals(y.Item1, StringComparison.Ordinal) &&
            x.Item2.Equals(y.Item2, StringComparison.Ordinal) &&
            x.Item3.Equals(y.Item3, StringComparison.Ordinal);
        public int GetHashCode((string, string, string) value) => HashCode.Combine(
            StringComparer.Ordinal.GetHashCode(value.Item1),
            StringComparer.Ordinal.GetHashCode(value.Item2),
            StringComparer.Ordinal.GetHashCode(value.Item3));
    }
}

internal readonly record struct MemoryGraphPoint(double X, double Y);

/// <summary>
/// IsProject is true only when Type is exactly "project", with matching case.
/// </summary>
internal sealed class MemoryGraphNode
{
    public string Id { get; init; } = "";
    public string Type { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Project { get; init; } = "";
    public string Title { get; init; } = "";
    public string PublishedAt { get; init; } = "";
    public string Author { get; init; } = "";
    public string Status { get; init; } = "";
    public string Confidence { get; init; } = "";
    public string SourceType { get; init; } = "";
    public string SourceFile { get; init; } = "";
    public string SourceJobId { get; init; } = "";
    public string SupersededBy { get; init; } = "";
    public bool Stale { get; init; }
    public bool Pinned { get; init; }
    /// <summary>
    /// Number of links counted for the node by its producer; NodeDiameter draws nodes with 3 or
    /// more larger.
    /// </summary>
    public int Degree { get; init; }
    public bool IsProject => Type == "project";
}

internal sealed class MemoryGraphLink
{
    public string Source { get; init; } = "";
    public string Target { get; init; } = "";
    public string Type { get; init; } = "";
    public string Reason { get; init; } = "";
    /// <summary>
    /// Sums in ProjectView when several links merge; Parse defaults a missing weight to 0.
    /// </summary>
    public double Weight { get; init; }
}

/// <summary>
/// The counts can differ from the list sizes, because Parse takes them from "stats" and ProjectView
/// carries Documents over from its input.
/// </summary>
internal sealed class MemoryGraphData
{
    public IReadOnlyList<MemoryGraphNode> Nodes { get; init; } = [];
    public IReadOnlyList<MemoryGraphLink> Links { get; init; } = [];
    public int Documents { get; init; }
    public int Projects { get; init; }
    public int LinkCount { get; init; }
}
