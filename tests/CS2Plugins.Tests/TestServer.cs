using System.Text.Json.Nodes;
using CS2VipPlugin;
using GameServer;
using MySqlConnector;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CS2Plugins.Tests;

/// <summary>
/// The stand-in server as the README starts it, in a fresh server folder holding the built plugins;
/// it reads what the server prints.
/// </summary>
public sealed class TestServer : IDisposable
{
    /// <summary>CS2VIP_TEST_DB, else the plugin's default connection string.</summary>
    public static readonly string ConnectionString =
        Environment.GetEnvironmentVariable("CS2VIP_TEST_DB") ?? VipConfig.Default().Database.ConnectionString;

    private readonly StringWriter _output = new();
    private readonly TextWriter _synchronized;
    private readonly TextWriter _console = Console.Out;
    private int _mark;

    public string Root { get; } = Directory.CreateTempSubdirectory("cs2server").FullName;
    public StandInServer Game { get; }

    public TestServer(bool menuApi = true)
    {
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "CS2Plugins.sln"))) repo = repo.Parent!;
        foreach (var file in Directory.GetFiles(Path.Combine(repo.FullName, "server", "plugins"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Root, Path.GetRelativePath(repo.FullName + "/server", file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        if (Environment.GetEnvironmentVariable("CS2VIP_TEST_DB") != null)
            WriteJson("CS2VipPlugin/CS2VipPlugin.json", new JsonObject { ["Database"] = new JsonObject { ["ConnectionString"] = ConnectionString } });
        Console.SetOut(_synchronized = TextWriter.Synchronized(_output));
        Game = new StandInServer(Root, menuApi);
    }

    /// <summary>Read under the lock that the synchronized writer takes, as background tasks may be printing.</summary>
    public string Output { get { lock (_synchronized) return _output.ToString(); } }

    /// <summary>What the server printed since the last Run.</summary>
    public string Recent => Output[_mark..];

    public TestServer Run(params string[] lines)
    {
        _mark = Output.Length;
        foreach (var line in lines) Game.Execute(line);
        return this;
    }

    /// <summary>Runs frames until the text shows up after the last Run (background database work included).</summary>
    public TestServer WaitFor(string text) => Until(() => Recent.Contains(text), $"'{text}'");

    /// <summary>Runs frames for a while, for checks that something did not happen.</summary>
    public TestServer Settle(int milliseconds = 300)
    {
        for (var until = DateTime.UtcNow.AddMilliseconds(milliseconds); DateTime.UtcNow < until; Thread.Sleep(5)) Game.Host.Frame();
        return this;
    }

    /// <summary>Runs frames until the condition holds, for work that prints nothing.</summary>
    public TestServer Until(Func<bool> condition, string what)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); !condition(); Thread.Sleep(5))
        {
            Assert.True(DateTime.UtcNow < deadline, $"{what} never came. Output:\n{Output}");
            Game.Host.Frame();
        }
        return this;
    }

    public string ConfigPath(string file) => Path.Combine(Root, "configs", "plugins", file);

    public JsonNode ReadJson(string file) => JsonNode.Parse(File.ReadAllText(ConfigPath(file)))!;

    public void WriteJson(string file, JsonNode json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(file))!);
        File.WriteAllText(ConfigPath(file), json.ToJsonString());
    }

    /// <summary>Runs SQL against the VIP database and returns the first value as a number.</summary>
    public static long Sql(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = new MySqlConnection(ConnectionString);
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.Delete(Root, true);
    }
}
