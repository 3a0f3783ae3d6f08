/*
 * Checks that AtomicWrite creates missing folders, that a shorter second write replaces the longer
 * first content whole, and that only the target file remains.
 */
using OpenSteps.App;

namespace StepGuide.Tests;

public class AtomicWriteTests
{
    [Fact]
    public void Writes_into_a_new_folder_and_replaces_the_file_whole()
    {
        // Deleting this random parent in finally removes both created folders.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "data");
        var file = Path.Combine(folder, "messages-read.json");
        try
        {
            Product.AtomicWrite(file, "a longer first content"u8.ToArray());
            Product.AtomicWrite(file, "second"u8.ToArray());
            Assert.Equal("second", File.ReadAllText(file));
            Assert.Equal([file], Directory.GetFiles(folder));
        }
        finally { Directory.Delete(Path.GetDirectoryName(folder)!, true); }
    }
}
