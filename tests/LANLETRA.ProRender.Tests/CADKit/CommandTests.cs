/*
 * Checks the kit's command history and script recording without a renderer. Each test builds its
 * own Services, changes scene settings through the data models, and then reads the undo and redo
 * state, the menu labels, the scene data and the messages Services caught. Setting a model
 * property goes through CommandService, which keeps the undo stack, groups changes into batches
 * and writes commands as script lines to Commands.log. The replay tests read those lines back and
 * feed them to StartReplay on a second Services; the replay finishes on another thread, so those
 * tests poll with WaitUntil. The last two tests call ScriptEngine and DataService.GetModel
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Localization;
using Xunit;

namespace LANLETRA.ProRender.Tests.CADKit
{
    /// <summary>
    /// The kit's services joined as CadKit.Start joins them (script engine, command service, data
    /// service on a new scene, after the shipped config's global data), without the renderer. Counts
    /// CommandsChanged and keeps the last floor the floor model sent. GlobalData is static, so its
    /// users share the "CadKit" collection.
    /// </summary>
    internal sealed class Services : IEventHandler<CommandsChanged>, IEventHandler<FloorSceneDataChanged>
    {
        public readonly EventAggregator Events = new EventAggregator();
        public readonly ScriptEngine Scripting = new ScriptEngine();
        public readonly CommandService Commands;
        public readonly DataService Data;
        /// <summary>
        /// Count of CommandsChanged messages since the constructor subscribed.
        /// </summary>
        public int Changes;
        /// <summary>
        /// Data of the last FloorSceneDataChanged; null until the floor model sends one.
        /// </summary>
        public FloorSceneData SentFloor;

        /// <summary>
        /// Runs once, before the first Services is made, so Labels can localize; the strings come
        /// from the framework's Strings resources in the assembly that holds SceneData.
        /// </summary>
        static Services() => Localize.Initialize(new ResourceManager("LANLETRA.ProRender.Framework.Localization.Strings", typeof(SceneData).Assembly));

        public Services()
        {
            // Re-read on every construction, so each test begins from the config copied beside the
            // test binaries.
            GlobalData.Initialize(JsonConfig.CreateFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProRenderConfig.json")));
            Commands = new CommandService(Scripting, Events);
            Data = new DataService(Commands, Scripting, Events);
            // A new SceneData whose defaults the asserts rely on: shadow intensity 0.5 and a
            // resolution of 800 x 600.
            Data.SetSceneData(new SceneData());
            // Subscribed after the scene is set, so whatever that step publishes is not counted in
            // Changes or kept in SentFloor.
            Events.Subscribe(this);
        }

        public FloorModel Floor => Data.GetModel<FloorModel>();

        public ResolutionModel Resolution => Data.GetModel<ResolutionModel>();

        /// <summary>The menu's undo and redo labels, built as MenuViewModel.UpdateUndoRedo builds them.</summary>
        public string[] Labels => new[]
        {
            Localize.Format("UndoMenuItem", Localize.Get(Commands.UndoName, false)),
            Localize.Format("RedoMenuItem", Localize.Get(Commands.RedoName, false)),
        };

        public void Handle(CommandsChanged message) => Changes++;

        public void Handle(FloorSceneDataChanged message) => SentFloor = message.Data;

        public static string ReadLog(string name)
        {
            // The logger's folder under the local application data folder, shared by every run on
            // the machine.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANLETRA ProRender", "Logs", name);
            // ReadWrite and Delete sharing let the file open while the logger still holds it for
            // writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>Waits for a replay running on another thread (fails after 5 s).</summary>
        public static void WaitUntil(Func<bool> done)
        {
            // Wall-clock deadline; done is checked every 10 ms, and the assert fails the test once
            // 5 s have passed.
            var deadline = DateTime.Now.AddSeconds(5);
            while (!done())
            {
                Assert.True(DateTime.Now < deadline, "timed out waiting for the replay");
                Thread.Sleep(10);
            }
        }
    }

    [Collection("CadKit")]
    public class CommandTests
    {
        [Fact]
        public void SettingChange_IsUndoneAndRedone_UnderTheMenuLabels()
        {
            var s = new Services();
            // With both stacks empty, the labels carry no command name after the word.
            Assert.Equal(new[] { "Undo ", "Redo " }, s.Labels);

            // One setter call is one undo step, labelled with the localized command name; the redo
            // side stays empty.
            s.Floor.ShadowIntensity = 0.25;
            Assert.Equal(new[] { "Undo Floor Shadow Intensity", "Redo " }, s.Labels);

            // Undo puts the default 0.5 back both in the scene data and in a new
            // FloorSceneDataChanged.
            s.Commands.Undo();
            Assert.Equal(0.5, s.Data.SceneData.Floor.ShadowIntensity);
            Assert.Equal(0.5, s.SentFloor.ShadowIntensity);
            Assert.Equal(new[] { "Undo ", "Redo Floor Shadow Intensity" }, s.Labels);

            s.Commands.Redo();
            Assert.Equal(0.25, s.SentFloor.ShadowIntensity);
            Assert.Equal(new[] { "Undo Floor Shadow Intensity", "Redo " }, s.Labels);
            // One CommandsChanged each for the set, the undo and the redo.
            Assert.Equal(3, s.Changes);
        }

        [Fact]
        public void Batch_IsUndoneAsOneStep_ANestedBatchJoinsIt()
        {
            var s = new Services();
            // Changes made while a batch is open collect into it instead of reaching the undo
            // stack.
            s.Commands.BeginBatch("Look");
            s.Floor.ShadowIntensity = 0.25;
            // A batch begun inside another joins the outer one, so "Inner" never becomes a step of
            // its own.
            s.Commands.BeginBatch("Inner");
            s.Floor.Roughness = 0.5;
            s.Resolution.SetResolution(640, 480);
            s.Commands.EndBatch();
            // Closing only the inner batch leaves the outer one open, so nothing can be undone
            // yet.
            Assert.False(s.Commands.CanUndo);
            s.Commands.EndBatch();
            s.Commands.EndBatch(); // no batch open: ignored

            // The single step bears the name of the outermost batch.
            Assert.Equal("Look", s.Commands.UndoName);
            // One undo reverts all three changes: the floor equals a fresh FloorSceneData and the
            // width is back to 800.
            s.Commands.Undo();
            Assert.False(s.Commands.CanUndo);
            Assert.True(new FloorSceneData().Equals(s.Data.SceneData.Floor));
            Assert.Equal(800u, s.Resolution.Width);

            s.Commands.Redo();
            Assert.Equal(new[] { 0.25, 0.5 }, new[] { s.Floor.ShadowIntensity, s.Floor.Roughness });
            Assert.Equal(480u, s.Data.SceneData.Resolution.Height);
        }

        [Fact]
        public void RecordedLines_ReplayOntoAnotherScene()
        {
            var recorded = new Services();
            var random = new Random();
            // Random values keep these lines apart from those of earlier runs in the same shared
            // log; the shadow lies between 0.1000001 and 0.1099999.
            var shadow = 0.1 + random.Next(1, 100000) * 1e-7;
            var width = (uint)random.Next(1000, 100000);
            recorded.Floor.ShadowIntensity = shadow;
            recorded.Resolution.SetResolution(width, 300);

            // The "R" format with the invariant culture prints the double so it reads back to the
            // same value, which the exact assert after the replay needs.
            var lines = new[] { "Floor.ShadowIntensity = " + shadow.ToString("R", CultureInfo.InvariantCulture), $"Resolution.SetResolution({width}, 300)" };
            var log = Services.ReadLog("Commands.log").Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Subset(new HashSet<string>(log), new HashSet<string>(lines));

            var file = Path.GetTempFileName();
            // A comment line and a blank line sit among the commands; the replay must pass over
            // them to reach the last line.
            File.WriteAllLines(file, new[] { "# recorded", lines[0], "", lines[1] });
            var replayed = new Services();
            replayed.Commands.StartReplay(file, 0);
            // SetResolution is the last line, so its width shows that the replay has run to the
            // end.
            Services.WaitUntil(() => replayed.Data.SceneData.Resolution.Width == width);
            File.Delete(file);

            Assert.Equal(shadow, replayed.Data.SceneData.Floor.ShadowIntensity);
            Assert.Equal(300u, replayed.Data.SceneData.Resolution.Height);
            // Replayed lines enter the new history as commands; the undo name here is the raw
            // command name, not a localized label.
            Assert.Equal("ResolutionSetResolutionCommand", replayed.Commands.UndoName);
        }

        [Fact]
        public void Replay_StopsAtAFailingLine_AndAMissingFileThrows()
        {
            var s = new Services();
            // A unique property name lets the log search find only this run's message.
            var id = Guid.NewGuid().ToString("N");
            var file = Path.GetTempFileName();
            // The first line names no property of the floor, so the replay stops there and the
            // second line never runs.
            File.WriteAllLines(file, new[] { $"Floor.Missing{id} = 1", "Floor.ShadowIntensity = 0.75" });

            s.Commands.StartReplay(file, 0);
            Services.WaitUntil(() => Services.ReadLog("ProRender.log").Contains("stopped at 'Floor.Missing" + id));
            File.Delete(file);

            // Neither line took effect: the shadow keeps its default and the history stays empty.
            Assert.Equal(0.5, s.Floor.ShadowIntensity);
            Assert.False(s.Commands.CanUndo);
            // The file is gone by now, so StartReplay throws at once, on the calling thread.
            Assert.Throws<FileNotFoundException>(() => s.Commands.StartReplay(file, 0));
        }

        [Fact]
        public void Pause_IgnoresCommands_UntilAsManyResumes()
        {
            var s = new Services();
            s.Commands.Resume(); // not paused: ignored
            // Pauses nest: two Pause calls need two Resume calls.
            s.Commands.Pause();
            s.Commands.Pause();
            // Made while paused, so not recorded as a step.
            s.Floor.ShadowIntensity = 0.25;
            s.Commands.Resume();
            s.Floor.Roughness = 0.5;
            // One Resume still leaves one pause, so the roughness change is not recorded either.
            Assert.False(s.Commands.CanUndo);

            s.Commands.Resume();
            s.Floor.ReflectionIntensity = 0.5;
            Assert.Equal("FloorReflectionIntensityCommand", s.Commands.UndoName);
        }

        [Fact]
        public void MergedBatch_FoldsADragIntoOneStep_ADragBackIntoNone_ANewCommandClearsRedo()
        {
            var s = new Services();
            // Within a merged batch, repeated sets of the same property fold into a single step.
            s.Commands.BeginMergedBatch();
            s.Floor.ShadowIntensity = 0.1;
            s.Floor.ShadowIntensity = 0.2;
            s.Commands.EndBatch();
            s.Commands.BeginMergedBatch();
            // Two SetResolution calls in one merged batch likewise give one step, which undoes
            // straight back to 800 x 600.
            s.Resolution.SetResolution(100, 100);
            s.Resolution.SetResolution(200, 150);
            s.Commands.EndBatch();

            s.Commands.Undo();
            Assert.Equal(new[] { 800u, 600u }, new[] { s.Resolution.Width, s.Resolution.Height });
            Assert.Equal("FloorShadowIntensityCommand", s.Commands.UndoName);
            s.Commands.Undo();
            Assert.Equal(0.5, s.Floor.ShadowIntensity);
            Assert.False(s.Commands.CanUndo);

            // Roughness goes to 0.3 and back to 0.0 in one merged batch, a net change of nothing,
            // so no step is added.
            s.Commands.BeginMergedBatch();
            s.Floor.Roughness = 0.3;
            s.Floor.Roughness = 0.0;
            s.Commands.EndBatch();
            Assert.False(s.Commands.CanUndo);
            // A merged batch that adds no step leaves the redo stack as it was.
            Assert.True(s.Commands.CanRedo);

            // A real new command clears the redo stack.
            s.Floor.Roughness = 0.3;
            Assert.False(s.Commands.CanRedo);
            s.Commands.Redo(); // nothing to redo: ignored
            // The shadow is still at its default, so the ignored Redo changed nothing.
            Assert.Equal(0.5, s.Floor.ShadowIntensity);
        }

        [Fact]
        public void ScriptEngine_JoinedAndIndexedIdentifiers_RunAsPython()
        {
            var s = new ScriptEngine();
            // One string key holding a quote, a backslash and a newline, beside an integer key.
            s.SetValue("Items", new Dictionary<object, object> { { "a\"b\\\n", 1 }, { 2, 3 } });

            // String keys come out as a quoted literal with the quote, backslash and newline
            // escaped.
            Assert.Equal("Items[\"a\\\"b\\\\\\n\"]", s.FormatIndexer("Items", "a\"b\\\n"));
            Assert.Equal(1, s.Execute(s.FormatIndexer("Items", "a\"b\\\n")));
            Assert.Equal(3, s.Execute(s.FormatIndexer("Items", 2)));
            // The joined identifier reads the dictionary's Count, here 2 entries.
            Assert.Equal(2, s.Execute(s.JoinIdentifiers("Items", "Count")));
            // Keys of any other type cannot be written and throw.
            Assert.Throws<NotSupportedException>(() => s.FormatIndexer("Items", new object()));
        }

        [Fact]
        public void DataService_GetModel_TakesOnlyTheExactTypeOfAModel()
        {
            var s = new Services();
            // Only a model registered under exactly the asked type is found; SceneDataModel gets
            // an ArgumentException.
            Assert.Throws<ArgumentException>(() => s.Data.GetModel<SceneDataModel>());
        }
    }
}
