/*
 * Checks the form's startup layout and its two modes, then what one added media file produces as a
 * job.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CybeVo.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartBuildsBothModesAndTheSixSettingsTabs()
        {
            H.OnForm(f =>
            {
                Assert.Equal(6, H.Get<List<FlatBtn>>(f, "tabBtns").Count);
                Assert.Equal(6, H.Get<List<Panel>>(f, "pages").Count);
                Assert.True(H.Pump(() => H.Get<Label>(f, "lblFfmpeg").Text.Contains("FFmpeg prêt")));
                // Mode 0 must show dlView and mode 1 splitMain; neither check confirms that the
                // other view is hidden.
                H.Call(f, "SetMode", 0);
                Assert.True(H.Get<Panel>(f, "dlView").Visible);
                H.Call(f, "SetMode", 1);
                Assert.True(H.Get<SplitContainer>(f, "splitMain").Visible);
                // Find searches all nested children, so Assert.Single fails if a name is missing
                // or used twice anywhere on the form.
                foreach (string name in new[] { "cbACodec", "tbVolume", "txtStart", "cbSpeed", "cbOutMode", "cbAfter" })
                    Assert.Single(f.Controls.Find(name, true));
            });
        }

        [Fact]
        public void AddedFileGetsItsInfoAndThumbnail()
        {
            string file = H.Media("start.mp4", H.Video);
            H.OnForm(f =>
            {
                H.Call(f, "AddPaths", new List<string> { file });
                var jobs = H.Get<List<Job>>(f, "jobs");
                // The count and the thumbnail are tested in one condition, so a job whose
                // thumbnail stays null fails here.
                Assert.True(H.Pump(() => jobs.Count == 1 && jobs[0].Thumb != null));
                Assert.Equal(320, jobs[0].Info.Width);
                Assert.True(jobs[0].Info.HasAudio);
                // Details must write the size with the × sign, so a plain letter x would not
                // match.
                Assert.Contains("320×240", (string)H.Call(f, "Details", jobs[0]));
            });
        }
    }
}
