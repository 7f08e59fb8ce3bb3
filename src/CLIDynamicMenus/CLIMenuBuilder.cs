/*
 * Builds a command-line menu tree under a given root group. It creates fixed-size marker and
 * guide-line lists, and a set of system commands that forward to the device service. It then adds
 * slot, output, map and window entries found by querying the device. Build runs the static parts
 * first, then asks the device for its map limit and slot list before the per-output maps are made,
 * and finally reads the window list. Markers, guide lines, slots, outputs, windows and the
 * Markers, GuideLines and Windows lists are also registered as name-keyed shortcuts directly in
 * the root's children.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Panther.Server.CLIDynamicMenus
{
    public class CLIMenuBuilder
    {
        /// <summary>
        /// Serves two roles: it is the parent of the top-level lists, and its Children collection
        /// doubles as the flat shortcut table that AddShortcut fills.
        /// </summary>
        private readonly GroupMenuItem _root;
        private readonly DeviceService _deviceService;
        private const int MaxMarkers = 500;
        private const int MaxGuideLines = 500;
        /// <summary>
        /// Not const because ReadMaxMapsPerOutput can overwrite it with the device's value. The
        /// default of 32 stays if the device reply lacks the key.
        /// </summary>
        private int MaxMapsPerOutput = 32;

        public CLIMenuBuilder(GroupMenuItem root, DeviceService deviceService)
        {
            _root = root;
            _deviceService = deviceService;
        }


        /// <summary>
        /// The order matters. The marker, guide-line and system menus need no device round trip.
        /// BuildSlotsMenusAsync must finish its limit query before any output maps are created.
        /// </summary>
        public async Task Build()
        {
            BuildMarkersMenu();
            BuildGuideLinesMenu();
            BuildSystemMenu();
            await BuildSlotsMenusAsync();
            await BuildWindowsMenusAsync();
        }

        void BuildMarkersMenu()
        {
            // BuildGuideLinesMenu asks for the same "Resources" key, so both lists go under one
            // parent.
            var resources = _root.GetOrAddList("Resources", true);
            var markers = resources.GetOrAddList("Markers", false);
            AddShortcut(markers);

            markers.AddProperty("MaxMarkers", $"{MaxMarkers}", false, true);

            markers.AddCommand("ClearMarkers", () => OnClearMarkersAsync(markers), false);


            // Inclusive bounds from 1, so names run Marker1 through Marker500 and each one gets
            // its own shortcut.
            for (int i = 1; i <= MaxMarkers; i++)
            {
                BuildMarker(markers, i);
            }
        }

        /// <summary>
        /// Clears by resetting the whole Markers list in place. Nothing is awaited, so it returns
        /// an already completed task.
        /// </summary>
        Task OnClearMarkersAsync(ListMenu markers)
        {
            markers.ResetToDefault();
            return Task.CompletedTask;
        }


        void BuildGuideLinesMenu()
        {
            var resources = _root.GetOrAddList("Resources", true);
            var guideLines = resources.GetOrAddList("GuideLines", false);
            AddShortcut(guideLines);

            guideLines.AddProperty("MaxGuideLines", $"{MaxGuideLines}", false, true);

            guideLines.AddCommand("ClearGuideLines", () => OnClearGuideLinesAsync(guideLines), false);


            // Same scheme as markers: GuideLine1 through GuideLine500, each built with default
            // property values.
            for (int i = 1; i <= MaxGuideLines; i++)
            {
                BuildGuideLine(guideLines, i);
            }
        }

        Task OnClearGuideLinesAsync(ListMenu guideLines)
        {
            guideLines.ResetToDefault();
            return Task.CompletedTask;
        }


        public void BuildSystemMenu()
        {
            var system = _root.GetOrAddList("System", true);
            // Each handler awaits exactly one device-service call and returns no result to the
            // menu.
            system.AddCommand("SaveLiveConfig", OnSaveLiveConfigAsync, true);
            system.AddCommand("ClearLiveConfig", OnClearLiveConfigAsync, true);
            system.AddCommand("SaveAllSettings", OnSaveAllSettingsAsync, true);
            system.AddCommand("ClearSavedSettings", OnClearSavedSettingsAsync, true);
            system.AddCommand("RestoreAll", OnRestoreAllAsync, true);
            system.AddCommand("BackupToSDCard", OnBackupToSDCardAsync, true);
            system.AddCommand("RestoreBackup", OnRestoreBackupAsync, true);
        }

        private async Task OnSaveLiveConfigAsync()
        {
            await _deviceService.SaveMenuSettingsAsync();
        }

        private async Task OnClearLiveConfigAsync()
        {
            await _deviceService.ClearLiveSettingsAsync();
        }

        private async Task OnSaveAllSettingsAsync()
        {
            await _deviceService.SaveMenuSettingsAsync();
        }

        private async Task OnClearSavedSettingsAsync()
        {
            await _deviceService.ClearMenuSettingsAsync();
        }

        private async Task OnRestoreAllAsync()
        {
            await _deviceService.RestoreAllAsync();
        }

        private async Task OnBackupToSDCardAsync()
        {
            await _deviceService.BackupSettingsAsync();
        }

        private async Task OnRestoreBackupAsync()
        {
            await _deviceService.RestoreSettingsAsync();
        }




        async Task BuildSlotsMenusAsync()
        {
            // This has to run before the slot loop, because BuildOutput calls BuildOutputMaps,
            // which loops up to MaxMapsPerOutput.
            await ReadMaxMapsPerOutput();

            var devLines = await _deviceService.SendMessageAsync("Slots");
            var slots = _root.GetOrAddList("Slots", true);

            // Slots are built one after another, and each waits for its own device query before
            // the next slot is read.
            foreach (var devLine in devLines)
            {
                if (devLine.EndsWith("<...>\r\n"))//not self closing tag
                {
                    // For a reply line naming slot 3 that passes the check above, slotNumber is 3
                    // and the slot is queried as "Slot3".
                    if (devLine.TryGetItemNumber("Slot", out var slotNumber))
                    {
                        await BuildSlotMenusAsync(slots, slotNumber);
                    }
                }
            }
        }

        async Task ReadMaxMapsPerOutput()
        {
            var resultMaps = await _deviceService.SendMessageAsync("System.Constraints.MaxMapsPerOutput");

            if (resultMaps.TryGetValue("MaxMapsPerOutput", out var maxMapsString, true))
            {
                // When the key is present but its value does not parse, int.TryParse writes 0 into
                // the field, so no maps are built for any output.
                int.TryParse(maxMapsString, out MaxMapsPerOutput);
            }
        }

        async Task BuildSlotMenusAsync(ListMenu slots, int slotNumber)
        {
            var slotName = "Slot" + slotNumber.ToString();
            var slot = slots.GetOrAddListItem(slotName, true);

            AddShortcut(slot);

            // Asks the device for this slot by name; every reply line that yields an "Out" number
            // becomes an output entry.
            var devLines = await _deviceService.SendMessageAsync(slotName);

            foreach (var devLine in devLines)
            {
                // A line giving Out2 builds "Out2" under this slot, together with its maps.
                if (devLine.TryGetItemNumber("Out", out var index))
                {
                    BuildOutput(slot, index);
                }
            }
        }



        async Task BuildWindowsMenusAsync()
        {
            // The device query runs before the Routing and Windows lists are created. Only lines
            // that yield a "Window" number produce entries.
            var devLines = await _deviceService.SendMessageAsync("Windows");
            var routing = _root.GetOrAddList("Routing", true);
            var windows = routing.GetOrAddList("Windows", true);
            AddShortcut(windows);

            foreach (var devLine in devLines)
            {
                if (devLine.TryGetItemNumber("Window", out var index))
                {
                    BuildWindow(windows, "Window" + index.ToString());
                }
            }
        }


        /// <summary>
        /// Follows the windows pattern for the "Canvases" reply, adding CanvasN items with a
        /// shortcut but no properties.
        /// </summary>
        async Task BuildCanvasesMenusAsync()
        {
            var devLines = await _deviceService.SendMessageAsync("Canvases");
            var routing = _root.GetOrAddList("Routing", true);
            var canvases = routing.GetOrAddList("Canvases", true);
            AddShortcut(canvases);

            foreach (var devLine in devLines)
            {
                if (devLine.TryGetItemNumber("Canvas", out var index))
                {
                    BuildCanvas(canvases, "Canvas" + index.ToString());
                }
            }
        }

        /// <summary>
        /// Same pattern for the "Stbds" reply: each StbdN item gets only a shortcut.
        /// </summary>
        async Task BuildStbdsMenusAsync()
        {
            var devLines = await _deviceService.SendMessageAsync("Stbds");
            var routing = _root.GetOrAddList("Routing", true);
            var storyboards = routing.GetOrAddList("Stbds", true);
            AddShortcut(storyboards);

            foreach (var devLine in devLines)
            {
                if (devLine.TryGetItemNumber("Stbd", out var index))
                {
                    BuildStbd(storyboards, "Stbd" + index.ToString());
                }
            }
        }

        /// <summary>
        /// Creates MarkerN with a fixed FullName property set from its name. The remaining
        /// properties start with placeholder values such as NULL, 0 or True.
        /// </summary>
        void BuildMarker(ListMenu markers, int number)
        {
            var markerName = "Marker" + number.ToString();
            var marker = markers.GetOrAddListItem(markerName, false);
            AddShortcut(marker);

            marker.AddProperty("FullName", markerName, false, true);

            marker.AddProperty("Alias", "NULL", true, false);
            marker.AddProperty("MarkerType", "NULL", true, false);
            marker.AddProperty("IsAliasShown", "True", true, false);
            marker.AddProperty("Canvas", "NULL", true, false);
            marker.AddProperty("X", "0", true, false);
            marker.AddProperty("Y", "0", true, false);
            marker.AddProperty("Width", "0", true, false);
            marker.AddProperty("Height", "0", true, false);
            marker.AddProperty("Rotation", "0", true, false);
            marker.AddProperty("FillColor", "0", true, false);
            marker.AddProperty("BorderThickness", "0", true, false);
            marker.AddProperty("BorderColor", "0", true, false);
            marker.AddProperty("Text", "", true, false);
            marker.AddProperty("TextFontSize", "0", true, false);
            marker.AddProperty("TextColor", "0", true, false);
            marker.AddProperty("HorizontalAlignment", "Center", true, false);
            marker.AddProperty("VerticalAlignment", "Middle", true, false);
            marker.AddProperty("IsLocked", "False", true, false);
            marker.AddProperty("IsVisible", "True", true, false);

            // Links the marker's visibility to its Canvas property, which starts as NULL.
            marker.ShowIfNot("Canvas", "NULL");
        }


        void BuildGuideLine(ListMenu guideLines, int number)
        {
            var guideLineName = "GuideLine" + number.ToString();
            var guideLine = guideLines.GetOrAddListItem(guideLineName, false);
            AddShortcut(guideLine);

            guideLine.AddProperty("FullName", guideLineName, false, true);

            guideLine.AddProperty("Alias", "NULL", true, false);
            guideLine.AddProperty("GuideLineType", "NULL", true, false);
            guideLine.AddProperty("Canvas", "NULL", true, false);
            guideLine.AddProperty("Value", "0", true, false);
            guideLine.AddProperty("LineLength", "0", true, false);
            guideLine.AddProperty("IsLocked", "False", true, false);

            // Same Canvas-based rule as for markers, since a guide line also starts with Canvas
            // set to NULL.
            guideLine.ShowIfNot("Canvas", "NULL");
        }


        void BuildOutput(ListItemMenu slot, int outNumber)
        {
            var outputName = "Out" + outNumber.ToString();
            var output = slot.GetOrAddListItem(outputName, true);
            // The shortcut key is prefixed with the slot name because every slot has its own Out1,
            // Out2 and so on. With a bare "Out1" key, only the first slot's output would get a
            // shortcut, since AddShortcut skips names it has already seen.
            AddShortcut(slot.Name + "." + output.Name, output);

            output.AddProperty("IsLocked", "False", true, false);
            output.AddProperty("IsVisible", "True", true, false);
            output.AddProperty("IncludeInPreview", "True", true, false);

            BuildOutputMaps(output);
        }

        /// <summary>
        /// Maps get no shortcuts, because their names repeat under every output.
        /// </summary>
        void BuildOutputMaps(ListItemMenu output)
        {
            var maps = output.GetOrAddList("Maps", true);
            // Inclusive loop: a limit of 32 builds Map1 through Map32, and a limit of 0 or less
            // builds none.
            for (int i = 1; i <= MaxMapsPerOutput; i++)
            {
                BuildOutputMap(maps, i);
            }
        }

        void BuildOutputMap(ListMenu maps, int number)
        {
            var mapName = "Map" + number.ToString();
            var map = maps.GetOrAddListItem(mapName, true);

            map.AddProperty("IsLocked", "False", true, false);
            map.AddProperty("IsVisible", "True", true, false);
            map.AddProperty("IncludeInPreview", "True", true, false);
        }

        /// <summary>
        /// Windows carry only lock and visibility flags. Unlike outputs, they have no map list.
        /// </summary>
        void BuildWindow(ListMenu windows, string name)
        {
            var window = windows.GetOrAddListItem(name, true);
            AddShortcut(window);

            window.AddProperty("IsLocked", "False", true, false);
            window.AddProperty("IsVisible", "True", true, false);
        }

        void BuildCanvas(ListMenu canvases, string name)
        {
            var canvas = canvases.GetOrAddListItem(name, true);
            AddShortcut(canvas);
        }

        void BuildStbd(ListMenu storyboards, string name)
        {
            var storyboard = storyboards.GetOrAddListItem(name, true);
            AddShortcut(storyboard);
        }


        /// <summary>
        /// Uses the menu's own name as the key, which suits items whose names are unique across the
        /// root.
        /// </summary>
        void AddShortcut(CLIMenu menu)
        {
            AddShortcut(menu.Name, menu);
        }

        void AddShortcut(string name, CLIMenu menu)
        {
            // The first registration of a name wins. Later menus with the same name get no
            // shortcut, and the check also keeps a duplicate key out of Children.
            if(_root.Children.ContainsKey(name))
            {
                return;
            }

            _root.Children.Add(name, menu);
        }


    }
}
