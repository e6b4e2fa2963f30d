/*
 * Tests the per-session strip record file kept under the config folder: writing a line for each
 * build, restoring records into reloaded structures, pruning records whose structure is gone, and
 * leaving foreign, unreadable or locked content as it is. The helpers lay a spline strip or drag
 * out a level area with a chosen template, then build it.
 */
using AskaTotalTerrain.Core;
using SSSGame;
using StandIn;
using UnityEngine;
using Xunit;

namespace AskaTotalTerrain.Tests;

public class ReloadTests
{
    /// <summary>
    /// Each session has its own text file, named after the session id.
    /// </summary>
    private static string FileOf(string session) => Path.Combine(Host.ConfigPath, "TotalTerrain", $"strips-{session}.txt");

    private static Structure Strip(GameWorld world, int id, float z)
    {
        // A strip runs from x 60 to x 80 along the given z, and the frame lets the tool take the
        // two markers before Build.
        world.Builder.Pick(world.Database.GetItem(id).TryCast<StructureTemplate>());
        world.Builder.splineTool.LayMarker(60f, z);
        world.Builder.splineTool.LayMarker(80f, z);
        Engine.Frame();
        return world.Builder.Build();
    }

    private static Structure Level(GameWorld world, int id, float x)
    {
        world.Builder.Pick(world.Database.GetItem(id).TryCast<StructureTemplate>());
        // A level area starts with a post at (x, 60) and is dragged out 10 by 10.
        world.Builder.dimensionsTool.SetFirstPost(x, 60f);
        world.Builder.dimensionsTool.Drag(10, 10, 0f);
        Engine.Frame();
        return world.Builder.Build();
    }

    /// <summary>
    /// Formats one rectangle level record for the session, with its key and ground point at (x,
    /// 30).
    /// </summary>
    private static string Line(string session, float x) =>
        StripLine.Format(StripKey.From(session, x, 0f, 30f, x, 0f, 30f), StripRecord.Level(1f, new GroundPoint(x, 30f), LevelShapeKind.Rectangle));

    /// <summary>
    /// Returns the lines so that a test can compare the file with them later.
    /// </summary>
    private static string[] Write(string session, params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FileOf(session)));
        File.WriteAllLines(FileOf(session), lines);
        return lines;
    }

    /// <summary>
    /// A single saved structure, so that a settlement structure is loaded and the prune pass has
    /// something to check against.
    /// </summary>
    private static readonly SavedStructure[] House = { new(2001, new Vector3(50f, 15f, 50f), 0f, default, 0f, null) };

    /// <summary>
    /// Template ids of the settlement's structures, in the order the settlement lists them.
    /// </summary>
    private static int[] Templates(GameWorld world) =>
        Enumerable.Range(0, world.Settlement.GetStructures().Count).Select(i => world.Settlement.GetStructures()[i].Template.id).ToArray();

    [Fact]
    public void ReloadedSaveGivesBackTemplatesRecordsAndOvalsAndPrunesTheGoneStrip()
    {
        var world = Host.World("reload-session");
        // The ground's tiles are read again a second after the last read.
        Engine.Seconds(1.1f);
        Strip(world, 919191601, 100f);
        Strip(world, 919191603, 120f);
        var gone = Strip(world, 919191601, 140f);
        Level(world, 919191602, 120f);
        Level(world, 919191604, 160f);
        Engine.Seconds(1f);
        // One line was written for each of the five builds.
        Assert.Equal(5, File.ReadAllLines(FileOf("reload-session")).Length);
        // The strip is removed before saving, so the reloaded world lacks it while its record
        // stays in the file, ready to be pruned.
        world.Remove(gone);
        var save = world.Save();

        var log = Host.Watch();
        // The session comes after the settlement has filled, so the oval's grid was rebuilt with no record.
        world = Host.World(null, save: save);
        Engine.Seconds(3f);
        var reloaded = world.Settlement.GetStructures();
        var oval = reloaded[3].GetComponentInChildren<TerraformingGrid>();
        // The store reads no session until the storage names one, so before that no records are
        // restored.
        Assert.Null(StripRecordStore.SessionId);
        Assert.True(oval.grid[0]);
        world.Storage.ActiveSessionID = "reload-session";
        Engine.Seconds(3f);
        Assert.Contains(log(), l => l.Contains("loaded 5 unfinished strips for session reload-session"));
        // The removed strip does not come back, and the other four keep their templates and order.
        Assert.Equal(new[] { 919191601, 919191603, 919191602, 919191604 }, Templates(world));

        var strike = reloaded[0].GetComponentInChildren<TerraformingSplineInteraction>();
        strike.LevelSection(0);
        // The restored record sets the overlap the strip's level sample uses to the value for one.
        Assert.Equal(HoeStroke.LevelOverlapFor(1), strike.heightmapTool.LastSampleOverlapCount);
        var hoe = reloaded[2].GetComponentInChildren<TerraformingFieldInteraction>();
        hoe.TryLevelTile(0);
        Assert.Equal(0f, hoe.heightmapTool.radius);

        // Thirty seconds after the session was set nothing has been deleted yet, and the deletion
        // comes within the next second.
        Engine.Seconds(27f);
        Assert.DoesNotContain(log(), l => l.Contains("deleted"));
        Engine.Seconds(1f);
        // After the prune pass the oval's first cell is cleared and hidden, while cell 14 stays
        // set.
        Assert.False(oval.grid[0]);
        Assert.False(oval.CellShown[0]);
        Assert.True(oval.grid[14]);
        Assert.Contains(log(), l => l.Contains("deleted 1 records whose strip is gone"));
        // Only the line of the removed strip has left the file.
        Assert.Equal(4, File.ReadAllLines(FileOf("reload-session")).Length);
    }

    [Fact]
    public void UnreadableAndForeignLinesAreKeptThroughEveryRewrite()
    {
        // An unreadable line and a record of another session must come through untouched.
        var kept = new[] { "not a record", Line("another-session", 40f) };
        Write("reload-lines", kept[0], Line("reload-lines", 30f), kept[1]);
        var log = Host.Watch();
        var world = Host.World("reload-lines", save: House);
        Engine.Seconds(31f);
        // The third line is reported as skipped because its session differs.
        Assert.Contains(log(), l => l.Contains("line 3 is skipped and kept as it is: the line belongs to session another-session"));
        // The file now holds only the two kept lines, because the session's own record at x 30
        // matched no loaded structure and was pruned.
        Assert.Equal(kept, File.ReadAllLines(FileOf("reload-lines")));

        Level(world, 919191602, 120f);
        // A new build writes its record ahead of the kept lines, which follow in their old order.
        Assert.Equal(kept, File.ReadAllLines(FileOf("reload-lines")).Skip(1));
    }

    [Fact]
    public void AFileThatCannotBeReadIsNeverWritten()
    {
        var lines = Write("reload-locked", Line("reload-locked", 30f));
        var log = Host.Watch();
        GameWorld world;
        // An exclusive lock stops every reader, root too.
        using (new FileStream(FileOf("reload-locked"), FileMode.Open, FileAccess.Read, FileShare.None))
        {
            world = Host.World("reload-locked");
            Engine.Frame();
        }
        Engine.Seconds(31f);
        Level(world, 919191602, 120f);
        // The record of the new build is added, yet the file is not rewritten, since it could not
        // be read first.
        Assert.Contains(log(), l => l.Contains("cannot be read") && l.Contains("the file is left as it is"));
        Assert.Contains(log(), l => l.Contains("added session=reload-locked"));
        Assert.Equal(lines, File.ReadAllLines(FileOf("reload-locked")));
    }

    [Fact]
    public void NothingIsPrunedWhileNoSettlementStructureHasLoaded()
    {
        var lines = Write("reload-empty", Line("reload-empty", 30f));
        var log = Host.Watch();
        Host.World("reload-empty");
        // Forty seconds pass, yet the skip is logged exactly once and the record in the file
        // stays.
        Engine.Seconds(40f);
        Assert.Single(log(), l => l.Contains("no settlement structure is loaded, so no record was checked"));
        Assert.Equal(lines, File.ReadAllLines(FileOf("reload-empty")));
    }
}
