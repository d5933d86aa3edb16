// Stand-in for the Godot engine's C# API (GodotSharp): objects, the node tree and the scene tree's
// frames and timers, done in plain managed code. There is no native engine behind it.
namespace Godot;

/// <summary>
/// Base of every engine object: a unique non-zero instance id, validity until freed, and metadata.
/// </summary>
public class GodotObject
{
    private static ulong _lastInstanceId;
    private readonly ulong _instanceId = Interlocked.Increment(ref _lastInstanceId);
    private readonly Dictionary<string, object> _meta = new();

    public ulong GetInstanceId() => _instanceId;

    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance.Freed;

    public bool HasMeta(string name) => _meta.ContainsKey(name);

    public void SetMeta(string name, object value) => _meta[name] = value;

    public void RemoveMeta(string name) => _meta.Remove(name);

    /// <summary>
    /// Set once the object is freed, so IsInstanceValid answers false from then on.
    /// </summary>
    internal bool Freed { get; set; }
}

/// <summary>
/// A named node with children. It knows its scene tree once it or an ancestor is added to one.
/// </summary>
public class Node : GodotObject
{
    private readonly List<Node> _children = [];
    private Node? _parent;
    private SceneTree? _tree;

    public string Name { get; set; } = string.Empty;

    public void AddChild(Node node)
    {
        node._parent = this;
        _children.Add(node);
        if (_tree != null)
        {
            node.EnterTree(_tree);
        }
    }

    public List<Node> GetChildren() => [.. _children];

    /// <summary>
    /// Follows a relative path of child names such as "Enchantment/Label"; null when a step is missing.
    /// </summary>
    public Node? GetNodeOrNull(string path)
    {
        Node? node = this;
        foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            node = node?._children.FirstOrDefault(child => child.Name == name);
        }

        return node;
    }

    public SceneTree? GetTree() => _tree;

    /// <summary>
    /// Frees the node and its children at the end of the current frame, or at once outside a tree.
    /// </summary>
    public void QueueFree()
    {
        if (_tree != null)
        {
            _tree.QueueDelete(this);
        }
        else
        {
            Free();
        }
    }

    internal void Free()
    {
        _parent?._children.Remove(this);
        _parent = null;
        foreach (var node in Subtree())
        {
            node._tree = null;
            node.Freed = true;
        }
    }

    public virtual void _EnterTree()
    {
    }

    public virtual void _Process(double delta)
    {
    }

    internal IEnumerable<Node> Subtree() => _children.SelectMany(child => child.Subtree()).Prepend(this).ToList();

    /// <summary>
    /// Enters the node before its children, as the engine does.
    /// </summary>
    internal void EnterTree(SceneTree tree)
    {
        _tree = tree;
        _EnterTree();
        foreach (var child in GetChildren())
        {
            child.EnterTree(tree);
        }
    }
}

public class Window : Node
{
}

/// <summary>
/// The tree of nodes under Root. The host runs it one frame at a time with ProcessFrame.
/// </summary>
public class SceneTree
{
    private readonly List<SceneTreeTimer> _timers = [];
    private readonly List<Node> _deleteQueue = [];

    public SceneTree()
    {
        Root = new Window { Name = "root" };
        Root.EnterTree(this);
    }

    public Window Root { get; }

    public SceneTreeTimer CreateTimer(double timeSec)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec };
        _timers.Add(timer);
        return timer;
    }

    /// <summary>
    /// Runs one frame: every node in the tree processes the delta, then timers count it down and
    /// those that ran out fire once, then nodes queued for freeing are freed.
    /// </summary>
    public void ProcessFrame(double delta)
    {
        foreach (var node in Root.Subtree())
        {
            if (GodotObject.IsInstanceValid(node))
            {
                node._Process(delta);
            }
        }

        foreach (var timer in _timers.ToList())
        {
            timer.TimeLeft -= delta;
            if (timer.TimeLeft <= 0)
            {
                _timers.Remove(timer);
                timer.Fire();
            }
        }

        foreach (var node in _deleteQueue)
        {
            node.Free();
        }

        _deleteQueue.Clear();
    }

    internal void QueueDelete(Node node) => _deleteQueue.Add(node);
}

public class SceneTreeTimer : GodotObject
{
    public event Action? Timeout;

    public double TimeLeft { get; set; }

    internal void Fire() => Timeout?.Invoke();
}
