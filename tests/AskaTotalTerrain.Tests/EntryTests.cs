/*
 * Checks how the plug-in adds its four build entries as clones of game entries. It covers their
 * ids, names, pictures and strings, how the build tab lists and stacks them, and the ids their
 * built structures are saved under. It also checks what happens when an id is already taken or a
 * source entry is missing or carries the wrong id. Host.World makes a fresh database, and each
 * database's Initialize clones the entries again. That is why the last test calls Host.World once
 * more after running its own hand-built databases.
 */
using AskaShared.Game;
using HarmonyLib;
using SandSailorStudio.Inventory;
using SandSailorStudio.Localization;
using SSSGame;
using SSSGame.UI;
using StandIn;
using UnityEngine;
using Xunit;

namespace AskaTotalTerrain.Tests;

public class EntryTests
{
    private const int Rectangle = 919191602, Oval = 919191604, Slope = 919191601, Ramp = 919191603;
    /// <summary>
    /// In the same order as the names checked in the first test.
    /// </summary>
    private static readonly int[] Ids = { Rectangle, Oval, Slope, Ramp };

    private static T Item<T>(GameWorld world, int id) where T : ItemInfo => world.Database.GetItem(id).TryCast<T>();

    [Fact]
    public void InitializeClonesTheFourEntriesOnceWithTheirNamesAndPictures()
    {
        var world = Host.World();
        var list = world.Database.CompleteItemInfoList.itemInfoList;
        var names = new[] { "Rectangle Level", "Oval Level", "Slope", "Ramp" };
        for (int i = 0; i < Ids.Length; i++)
        {
            var clone = Item<StructureTemplate>(world, Ids[i]);
            // Each clone sits in the complete list at its own databaseIndex.
            Assert.Same(clone, list[clone.databaseIndex]);
            Assert.Equal(names[i], clone.localizedName);
        }

        var level = world.Database.GetItem(GameWorld.LevelFieldId);
        var rectangle = Item<DynamicDimensionTemplate>(world, Rectangle);
        // The Rectangle shares the game field's icon object; the Oval's 64-pixel icon and the
        // Rectangle's 128-pixel preview are the clones' own.
        Assert.Same(level.icon, rectangle.icon);
        Assert.Equal(128, rectangle.previewImage.texture.width);
        Assert.Equal(64, Item<DynamicDimensionTemplate>(world, Oval).icon.texture.width);
        // A Ramp takes just two control points.
        Assert.Equal(2f, Item<SplineStructureTemplate>(world, Ramp).maxControlPoints);

        int count = list.Count;
        // Running Initialize again on the same database adds no second set of clones.
        world.Database.Initialize();
        Assert.Equal(count, list.Count);
    }

    [Fact]
    public void OpeningTheBuildTabGrantsListsAndStacksTheEntriesOnce()
    {
        var world = Host.World();
        world.BuildPage.Open(world.BuildTab);
        world.BuildPage.Open(world.BuildTab);
        var collection = world.Inventory.GetItemCollection();

        var tab = world.BuildTab.items;
        int level = tab.IndexOf(world.Database.GetItem(GameWorld.LevelFieldId));
        foreach (int id in Ids)
        {
            var clone = world.Database.GetItem(id);
            // Opened twice, the tab still grants one of each entry and lists each among the known
            // blueprints once.
            Assert.Equal(1, collection.GetFirstItem(clone).Count);
            var known = world.Builder.knownBlueprints.itemInfoList;
            Assert.Single(Enumerable.Range(0, known.Count), i => known[i] == clone);
            // The four entries follow directly after the game's Level field in the tab.
            Assert.InRange(tab.IndexOf(clone), level + 1, level + 4);
        }
        // Seven in all: opening the tab a second time added nothing more.
        Assert.Equal(7, tab.Count);

        var head = Item<StructureTemplate>(world, Rectangle);
        var shown = world.BuildPage.Shown.Single(s => s.Node == head);
        // The Rectangle heads a stack of the other three, in the order of Ids.
        Assert.Equal(new[] { Oval, Slope, Ramp }, shown.Stack.Select(node => node.id));
        // The head's upgrades list, used to show the stack, is empty again once the page is set
        // up.
        Assert.Equal(0, head.structureUpgrades.Count);
    }

    /// <summary>
    /// Used as a Harmony prefix, so _SetupNodeTemplate throws before its own body runs.
    /// </summary>
    private static void Throw() => throw new InvalidOperationException("setup failed");

    [Fact]
    public void TheHeadsUpgradesAreTakenOffWhenItsSetupThrows()
    {
        var world = Host.World();
        var head = Item<StructureTemplate>(world, Rectangle);
        var harmony = new Harmony("entry-tests");
        harmony.Patch(AccessTools.DeclaredMethod(typeof(BuildItemsTabPage), "_SetupNodeTemplate"),
            prefix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(EntryTests), nameof(Throw))));
        try
        {
            Assert.Throws<InvalidOperationException>(() => world.BuildPage._SetupNodeTemplate(head));
        }
        finally
        {
            // Unpatched in finally so later tests get the page's normal setup even if the
            // assertion fails.
            harmony.UnpatchAll("entry-tests");
        }
        // Even after setup throws, the head is left with no upgrades.
        Assert.Equal(0, head.structureUpgrades.Count);
    }

    [Fact]
    public void AClonesKeysGiveItsNameTheSourcesTextsAndTheLoreWithItsDescription()
    {
        var loc = Host.World().Localization;
        // Sets the source entry's hint text, which the Slope clone's hint key should show.
        loc.Table["Structures_TerrainSplineLevel_hint"] = "Drag the markers.";

        Assert.Equal("Oval Level", loc.Loc("TotalTerrain_Oval_name", false));
        Assert.Equal("Drag the markers.", loc.Loc("TotalTerrain_Slope_hint", false));
        // The lore is the source's text followed by the clone's own description.
        Assert.Equal("Flattens the ground to one height. Levels a rectangle to one height and blends its edges into the ground.",
            loc.Loc("TotalTerrain_Rectangle_lore", false));
        // The game's own keys are answered as before.
        Assert.Equal("House", loc.Loc("Structures_House_name", false));
    }

    [Fact]
    public void ModStringsFallBackToEnglishThenToTheKeyWarningOnce()
    {
        Host.World();
        // Host.World first sets up the host; a second world is then loaded with German strings.
        var world = GameWorld.Load("entries-german", Host.Slope, null, Language.German);
        var log = Host.Watch();

        Assert.Equal("Ovale Ebene", world.Database.GetItem(Oval).localizedName);
        Assert.Equal("Ovale Ebene", world.Localization.Loc("TotalTerrain_Oval_name", false));
        // Asked twice, each missing string still logs just one warning, as the Single checks below
        // show.
        for (int i = 0; i < 2; i++)
        {
            Assert.EndsWith(" Levels an oval to one height and blends its edges into the ground.", world.Localization.Loc("TotalTerrain_Oval_lore", false));
            Assert.Equal("entry.none", ModStrings.Get("entry.none"));
        }
        Assert.Single(log(), line => line.Contains("'entry.oval.description' has no German text; showing english"));
        Assert.Single(log(), line => line.Contains("'entry.none' has no english text; showing the key"));
    }

    [Fact]
    public void StructuresBuiltFromClonesAreSavedUnderTheirSourcesIds()
    {
        var world = Host.World("entries-save");
        world.Builder.Pick(Item<StructureTemplate>(world, Rectangle));
        world.Builder.dimensionsTool.SetFirstPost(60f, 60f);
        world.Builder.dimensionsTool.Drag(3, 3, 0f);
        world.Builder.Build();
        world.Builder.Pick(Item<StructureTemplate>(world, Slope));
        world.Builder.splineTool.LayMarker(80f, 60f);
        world.Builder.splineTool.LayMarker(100f, 60f);
        world.Builder.Build();

        // Saved under the game's Level field and path-maker ids, so a save can be read without the
        // plug-in.
        Assert.Equal(new[] { GameWorld.LevelFieldId, GameWorld.PathMakerId }, world.Save().Select(saved => saved.Id));
    }

    /// <summary>
    /// Lays the given items at their list indices, then Initialize runs the plug-in's cloning on
    /// that database.
    /// </summary>
    private static ItemInfoDatabase Database(params ItemInfo[] items)
    {
        var database = new GameObject("Database").AddComponent<ItemInfoDatabase>();
        database.CompleteItemInfoList = ScriptableObject.CreateInstance<ItemInfoList>();
        foreach (var item in items)
        {
            item.databaseIndex = (ushort)database.CompleteItemInfoList.itemInfoList.Count;
            database.CompleteItemInfoList.itemInfoList.Add(item);
        }
        database.Initialize();
        return database;
    }

    [Fact]
    public void ATakenIdOrABadSourceIsLoggedAndTheOtherEntriesAreStillAdded()
    {
        Host.World();
        var log = Host.Watch();
        // The Oval's id is held by another item, and the spline source carries id 5 instead of the
        // one expected.
        var database = Database(
            new DynamicDimensionTemplate { name = LevelEntry.SourceAssetName, id = GameWorld.LevelFieldId },
            new ItemInfo { name = "Item_Other", id = Oval },
            new SplineStructureTemplate { name = StripEntry.SourceAssetName, id = 5 });
        // An empty database has no level source, so its Rectangle logs that the source is missing.
        Database();

        // The three given items plus only the Rectangle clone: the Oval is skipped over its taken
        // id, and the strips over their bad source.
        Assert.Equal(4, database.CompleteItemInfoList.itemInfoList.Count);
        Assert.Equal(Rectangle, database.GetItem(Rectangle).id);
        Assert.Contains(log(), line => line.Contains($"id {Oval} is taken by Item_Other; TotalTerrain_Oval is not added"));
        Assert.Contains(log(), line => line.Contains("entry=TotalTerrain_Slope threw=InvalidOperationException msg=Item_Structures_TerrainSplineLevel has id 5, expected 12664876."));
        Assert.Contains(log(), line => line.Contains("entry=TotalTerrain_Rectangle threw=InvalidOperationException msg=Item_Structures_TerrainLevelField is not in the item database."));
        // The clones of the next world's database are the entries' own again.
        Host.World();
    }
}
