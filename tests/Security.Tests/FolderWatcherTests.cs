using System.Text.Json;

namespace Security.Tests;

public class FolderWatcherTests
{
    [Fact]
    public async Task A_pdf_dropped_in_the_watched_folder_is_taken_by_the_auto_signer()
    {
        string inbox = "", signedDir = "", originals = "";
        using var service = new ServiceProcess(new Dictionary<string, string>(), beforeStart: home =>
        {
            inbox = Path.Combine(home, "inbox");
            signedDir = Path.Combine(home, "signed");
            originals = Path.Combine(home, "originals");
            Directory.CreateDirectory(inbox);
            File.WriteAllText(Path.Combine(home, "MiriVo", "signature-config.json"), JsonSerializer.Serialize(new
            {
                AutoMode = true, SourcePath = inbox, DestinationSignedPath = signedDir, SaveOriginalFilePath = originals,
            }));
        });
        File.WriteAllBytes(Path.Combine(inbox, "contract.pdf"), TestFiles.Pdf("dropped"));

        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until && File.Exists(Path.Combine(inbox, "contract.pdf"))) await Task.Delay(250);

        // The original is kept first; with no token PIN on this platform the signer then sets the
        // file aside as failed instead of leaving it in the watched folder.
        Assert.False(File.Exists(Path.Combine(inbox, "contract.pdf")));
        Assert.True(File.Exists(Path.Combine(originals, "contract.pdf")));
        Assert.True(File.Exists(Path.Combine(signedDir, "contract_failed.pdf")));
    }
}
