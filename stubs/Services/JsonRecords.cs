// Stand-in for the host's database: each record is one JSON file in a folder of the host's data
// folder, read into a fresh copy on every look-up.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TELTATRO.Stubs.Services;

/// <summary>Where the stand-in stores keep their files.</summary>
public sealed class HostDataOptions
{
    public string DataFolder { get; set; } = "data";
}

/// <summary>Records of one type kept as one JSON file each, named by their ID.</summary>
public sealed class JsonRecords<T> where T : class
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _folder;
    private readonly Lock _lock = new();

    public JsonRecords(string dataFolder, string kind)
    {
        _folder = Path.Combine(Path.GetFullPath(dataFolder), kind);
        Directory.CreateDirectory(_folder);
    }

    /// <summary>A fresh copy of every record.</summary>
    public List<T> All()
    {
        lock (_lock)
        {
            return [.. Directory.EnumerateFiles(_folder, "*.json").Select(Read).OfType<T>()];
        }
    }

    public T? ByID(Guid id)
    {
        lock (_lock)
        {
            var path = PathOf(id);
            return File.Exists(path) ? Read(path) : null;
        }
    }

    /// <summary>Writes the record and returns a fresh copy of what was written.</summary>
    public T Write(Guid id, T record)
    {
        lock (_lock)
        {
            var text = JsonSerializer.Serialize(record, Options);
            File.WriteAllText(PathOf(id), text);
            return JsonSerializer.Deserialize<T>(text, Options)!;
        }
    }

    public bool Delete(Guid id)
    {
        lock (_lock)
        {
            var path = PathOf(id);
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }
    }

    private string PathOf(Guid id) => Path.Combine(_folder, $"{id:N}.json");

    private static T? Read(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
}
