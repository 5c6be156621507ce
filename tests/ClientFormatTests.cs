using System.Globalization;
using System.IO;
using Xunit;

namespace MercuryRtApiSdk.Tests
{
    public class ClientFormatTests
    {
        [Fact]
        public void CreateProject_SendsTwoPlainPaths()
        {
            using (var connection = new StandInConnection())
            {
                // The space in the folder name checks that a path containing a space arrives as
                // one argument.
                var images = Path.Combine(connection.Folder, "my images");
                Directory.CreateDirectory(images);
                var project = Path.Combine(connection.Folder, "new.proj");
                Assert.True(connection.Client.SendCreateProjectCommand(25, images, project));
                Assert.Equal($"OnCreateProjectCommand(25, {images}, {project})", connection.LastCall);
                Assert.True(File.Exists(project));
            }
        }

        [Fact]
        public void Numbers_UnderDecimalCommaCulture_ArriveInvariant()
        {
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, 1.5 would be formatted as "1,5", so any culture-dependent formatting on
            // either side would show up in the recorded calls; the finally block restores the
            // culture for other tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var connection = new StandInConnection())
                {
                    connection.LoadProjectWithTwoProbes();
                    Assert.True(connection.Client.SendSetLengthCommand(null, 1.5));
                    // The omitted scene id and probe id show as empty fields, because
                    // Convert.ToString gives an empty string for null and the default probe id is
                    // empty.
                    Assert.Equal("OnSetLengthCommand(, 1.5, )", connection.LastCall);
                    Assert.True(connection.Client.SendSetTotalLengthCommand(null, 2.5));
                    Assert.Equal("OnSetTotalLengthCommand(, 2.5, )", connection.LastCall);
                    Assert.True(connection.Client.SendSetWidthCommand(1, 0.75));
                    Assert.Equal("OnSetWidthCommand(1, 0.75, )", connection.LastCall);
                    Assert.True(connection.Client.SendSetOffsetCommand(0.25));
                    Assert.Equal("OnSetOffsetCommand(0.25)", connection.LastCall);
                    Directory.CreateDirectory(Path.Combine(connection.Folder, "images"));
                    Assert.True(connection.Client.SendCreateProjectCommand(29.97, Path.Combine(connection.Folder, "images"), Path.Combine(connection.Folder, "p.proj")));
                    Assert.StartsWith("OnCreateProjectCommand(29.97, ", connection.LastCall);
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
