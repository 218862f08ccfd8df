using System.Collections.Generic;
using System.IO;
using ElvaLio;
using Xunit;

public class LaunchHeapTests
{
    [Fact]
    public void ApplyRewritesHeapInCompactForm()
    {
        string dir = Path.Combine(Path.GetTempPath(), "lv-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "ProjectZomboid64.valtario.json");
        File.WriteAllText(path, "{\"vmArgs\":[\"-Xmx8g\",\"-Dx=\\u003c]\\\"\",\"-Xms4g\"]}");
        string line = LaunchHeap.Apply(path, 4096);
        Assert.Equal("{\"vmArgs\":[\"-Xmx4096m\",\"-Xms512m\",\"-Dx=<]\\\"\"]}", File.ReadAllText(path));
        Assert.Equal("Memory: using 4 GB for the game (your settings asked for 8 GB / start 4 GB)", line);
    }
}
