/*
 * Draws a diagnostics window that lists the current system's vessels on the left and the selected
 * vessel's living crew on the right, with each member's simulation readings looked up by crew
 * name. The vessel and crew selections persist between frames and are repaired each frame when the
 * chosen item has gone. A detail panel for the chosen member can toggle its effects, reset it or
 * copy its diagnostic dump to the clipboard, and a footer briefly confirms the copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSAGEffects.Ui
{
    internal sealed class GEffectsDebugUi
    {
        /// <summary>
        /// Tick count in milliseconds until which the copy confirmation replaces the default footer
        /// text.
        /// </summary>
        private long _copyConfirmationUntil;
        private string? _copyConfirmation;

        internal bool IsOpen { get; set; }
        internal string? SelectedVehicleId { get; private set; }
        internal string? SelectedKittenId { get; private set; }

        internal void Draw()
        {
            if (!IsOpen)
            {
                return;
            }

            // The vessel and crew lists are rebuilt on every frame, so the window follows changes
            // in the current system.
            var vehicles = new List<KSA.Vehicle>();
            KSA.CelestialSystem? system = KSA.Universe.CurrentSystem;
            if (system is not null)
            {
                foreach (KSA.Vehicle vehicle in system.All.OfType<KSA.Vehicle>())
                {
                    vehicles.Add(vehicle);
                }
            }
            // An ordinal sort by id keeps the order stable between frames, whatever order the
            // system enumerates vessels in.
            vehicles.Sort(static (left, right) => StringComparer.Ordinal.Compare(left.Id, right.Id));

            // A missing or vanished selection falls back to the first vessel, or to null when
            // there are no vessels.
            if (SelectedVehicleId is null || vehicles.All(vehicle => vehicle.Id != SelectedVehicleId))
            {
                SelectedVehicleId = vehicles.FirstOrDefault()?.Id;
            }

            KSA.Vehicle? selectedVehicle = vehicles.FirstOrDefault(vehicle => vehicle.Id == SelectedVehicleId);
            // Crew are the members not killed in action who are assigned to the selected vessel,
            // sorted by name; with no vessel the list is empty.
            List<KSA.KittenRosterEntryData> selectedCrew = selectedVehicle is null
                ? new List<KSA.KittenRosterEntryData>()
                : KSA.Universe.KittenRoster.Kittens
                    .Where(entry => !entry.Kia && entry.AssignedVehicleId == selectedVehicle.Id)
                    .OrderBy(entry => entry.Name, StringComparer.Ordinal)
                    .ToList();
            // This also covers the null left by a sidebar click, so a new vessel starts with its
            // first crew member selected.
            if (SelectedKittenId is null || selectedCrew.All(entry => entry.Name != SelectedKittenId))
            {
                SelectedKittenId = selectedCrew.FirstOrDefault()?.Name;
            }

            // The close button clears open through the ref, and copying it back makes the next
            // Draw return early.
            bool open = IsOpen;
            bool visible = KSA.ConsoleStyle.BeginWindow(
                "KSAGEffectsDiagnostics".AsSpan(),
                "G EFFECTS DIAGNOSTICS".AsSpan(),
                "GFX-DIAG".AsSpan(),
                ref open,
                new float2(1180.0f, 700.0f));
            IsOpen = open;
            if (!visible)
            {
                return;
            }

            KSA.ConsoleStyle.BeginBody();
            KSA.ConsoleStyle.PushWidgetStyle();
            if (ImGui.BeginTable(
                "GEffectsDiagnosticsLayout",
                2,
                ImGuiTableFlags.Resizable |
                    ImGuiTableFlags.Borders))
            {
                ImGui.TableSetupColumn("Saved vessels", ImGuiTableColumnFlags.WidthFixed, 220.0f);
                ImGui.TableSetupColumn("Crew diagnostics", ImGuiTableColumnFlags.WidthStretch);
                ImGui.TableNextRow();
                ImGui.TableNextColumn();
                DrawVesselSidebar(vehicles, selectedCrew);
                ImGui.TableNextColumn();
                DrawCrewDetails(selectedVehicle, selectedCrew);
                ImGui.EndTable();
            }
            KSA.ConsoleStyle.PopWidgetStyle();
            KSA.ConsoleStyle.EndBody();

            KSA.ConsoleStyle.BeginFooter();
            // Example: a copy at tick 10000 shows the confirmation until tick 12000, after which
            // the default text returns.
            string footer = _copyConfirmation is not null && Environment.TickCount64 <= _copyConfirmationUntil
                ? _copyConfirmation
                : "SAVE-WIDE CREW DIAGNOSTICS";
            KSA.ConsoleStyle.FooterStatus(footer.AsSpan(), false);
            KSA.ConsoleStyle.EndFooter();
            KSA.ConsoleStyle.EndWindow();
        }

        private void DrawVesselSidebar(List<KSA.Vehicle> vehicles, List<KSA.KittenRosterEntryData> selectedCrew)
        {
            if (vehicles.Count == 0)
            {
                ImGui.Text("No saved vessels in the current system.");
                return;
            }

            foreach (KSA.Vehicle vehicle in vehicles)
            {
                // The selected vessel reuses its already filtered crew list; other vessels are
                // counted from the roster with the same not-KIA filter.
                int crewCount = vehicle.Id == SelectedVehicleId ? selectedCrew.Count : KSA.Universe.KittenRoster.Kittens.Count(entry => !entry.Kia && entry.AssignedVehicleId == vehicle.Id);
                // The id scope keeps button identities distinct even when labels repeat.
                ImGui.PushID(vehicle.Id);
                if (KSA.ConsoleWidgets.Button($"{vehicle.Id} ({crewCount})".AsSpan()))
                {
                    SelectedVehicleId = vehicle.Id;
                    // Clearing the crew selection lets the next Draw pick the first member of the
                    // newly chosen vessel.
                    SelectedKittenId = null;
                }
                ImGui.PopID();
            }
        }

        private void DrawCrewDetails(KSA.Vehicle? vehicle, List<KSA.KittenRosterEntryData> crew)
        {
            if (vehicle is null)
            {
                ImGui.Text("Select a saved vessel.");
                return;
            }

            ImGui.Text($"Vessel: {vehicle.Id}");
            if (crew.Count == 0)
            {
                ImGui.Text("No assigned crew.");
                return;
            }

            if (ImGui.BeginTable(
                "GEffectsCrewTable",
                7,
                ImGuiTableFlags.Resizable |
                    ImGuiTableFlags.Borders))
            {
                ImGui.TableSetupColumn("Crew");
                ImGui.TableSetupColumn("G axes / total");
                ImGui.TableSetupColumn("Conscious");
                ImGui.TableSetupColumn("Perfusion");
                ImGui.TableSetupColumn("Brain O2");
                ImGui.TableSetupColumn("State");
                ImGui.TableSetupColumn("Enabled");
                ImGui.TableHeadersRow();

                foreach (KSA.KittenRosterEntryData entry in crew)
                {
                    // Instances are keyed by crew name; when one is missing, instance stays null
                    // and each reading column shows a dash.
                    KSAGEffects.GEffectsInstances.TryGetValue(entry.Name, out KSAGEffectsLogicInstance? instance);
                    ImGui.TableNextRow();
                    ImGui.TableNextColumn();
                    ImGui.PushID(entry.Name);
                    if (KSA.ConsoleWidgets.Button(entry.Name.AsSpan()))
                    {
                        SelectedKittenId = entry.Name;
                    }
                    ImGui.PopID();
                    ImGui.TableNextColumn();
                    ImGui.Text(instance is null ? "—" : $"{instance.LastGx:F2}/{instance.LastGy:F2}/{instance.LastGz:F2} ({GEffectsPlayerUi.ResultantLoad(instance):F2})");
                    ImGui.TableNextColumn();
                    ImGui.Text(instance is null ? "—" : $"{instance.ConsciousnessLevel:P0}");
                    ImGui.TableNextColumn();
                    ImGui.Text(instance is null ? "—" : $"{instance.PhysModel.PerfusionLevel:P0}");
                    ImGui.TableNextColumn();
                    ImGui.Text(instance is null ? "—" : $"{instance.BrainO2:P0}");
                    ImGui.TableNextColumn();
                    ImGui.Text(GetInstanceState(instance));
                    ImGui.TableNextColumn();
                    ImGui.Text(instance is null ? "—" : instance.Enabled ? "Yes" : "No");
                }
                ImGui.EndTable();
            }

            // The detail panel appears only when the selected name belongs to this vessel's crew.
            KSA.KittenRosterEntryData? selected = crew.FirstOrDefault(entry => entry.Name == SelectedKittenId);
            if (selected is null)
            {
                return;
            }

            KSA.ConsoleWidgets.Rule();
            ImGui.Text($"Selected crew member: {selected.Name}");
            // A crew member can be listed before any simulation instance exists for them, so
            // this case is handled separately.
            if (!KSAGEffects.GEffectsInstances.TryGetValue(selected.Name, out KSAGEffectsLogicInstance? selectedInstance) || selectedInstance is null)
            {
                ImGui.Text("Not initialized; no physiological state is available.");
                return;
            }

            ImGui.Text(GetInstanceState(selectedInstance));
            ImGui.Text($"Last input: Gx {selectedInstance.LastGx:F3}, Gy {selectedInstance.LastGy:F3}, Gz {selectedInstance.LastGz:F3}");
            ImGui.Text($"Consciousness {selectedInstance.ConsciousnessLevel:P1} | perfusion {selectedInstance.PhysModel.PerfusionLevel:P1} | brain O2 {selectedInstance.BrainO2:P1}");
            ImGui.Text($"Tunnel vision {selectedInstance.VisualTunnelVisionLevel:P1} | redout {selectedInstance.VisualRedoutLevel:P1} | LoC {selectedInstance.VisualLoCLevel:P1}");
            ImGui.Text($"Time {selectedInstance.Time:F2}s | stable {selectedInstance.IsStable} | dead {selectedInstance.IsDead}");
            ImGui.PushID(selected.Name);
            // Short-circuiting keeps exactly one of Disable or Enable drawn per frame,
            // matching the current flag.
            if (selectedInstance.Enabled && KSA.ConsoleWidgets.DangerButton("Disable".AsSpan()))
            {
                selectedInstance.Enabled = false;
            }
            else if (!selectedInstance.Enabled && KSA.ConsoleWidgets.PositiveButton("Enable".AsSpan()))
            {
                selectedInstance.Enabled = true;
            }
            ImGui.SameLine();
            if (KSA.ConsoleWidgets.Button("Reset".AsSpan()))
            {
                // This goes through the locked override, which also clears the update stamp,
                // so the state reads as stale until the next simulation step.
                selectedInstance.Reset();
            }
            ImGui.SameLine();
            if (KSA.ConsoleWidgets.PrimaryButton("Copy diagnostics".AsSpan()))
            {
                // The clipboard receives the instance header lines followed by the base
                // simulation dump.
                ImGui.SetClipboardText(selectedInstance.CreateDiagnosticDump());
                _copyConfirmation = $"Diagnostics copied for {selected.Name}.";
                _copyConfirmationUntil = Environment.TickCount64 + 2000;
            }
            ImGui.PopID();
        }

        /// <summary>
        /// States are checked in priority order: missing, disabled, stale (never updated, or more
        /// than 5000 ms since the last step), then unconscious or active. Disabled is tested before
        /// stale because a disabled instance stops stamping updates and would otherwise always show
        /// as stale.
        /// </summary>
        private static string GetInstanceState(KSAGEffectsLogicInstance? instance)
        {
            if (instance is null)
            {
                return "Not initialized";
            }

            if (!instance.Enabled)
            {
                return "Effects disabled";
            }

            if (!instance.IsUpdateRecent)
            {
                return "Stale / not updating";
            }

            return instance.IsUnconscious ? "Unconscious" : "Active";
        }
    }
}
