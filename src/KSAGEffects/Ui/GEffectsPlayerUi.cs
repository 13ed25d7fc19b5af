/*
 * Builds the crew G-effects console panel and the per-crew detail windows. Draw runs each frame
 * with data for the controlled vessel and settles which vessel is selected. For the controlled
 * vessel it keeps the caller's instance, crew and message. For any other vessel it builds the crew
 * list from KSAGEffects. It then draws every open detail window. The layout and status methods
 * read the state Draw leaves in the fields. Show and Hide details resize the host canvas through
 * SetSizeUv using the UV constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.Numerics;
using Brutal.ImGuiApi;
using KSA;

namespace KSAGEffects.Ui
{
	internal sealed class GEffectsPlayerUi
	{
		/// <summary>
		/// These size constants are fractions passed to canvas.SetSizeUv. The X value depends on
		/// _crewPanelOpen, and the Y value depends on whether details are shown.
		/// </summary>
		internal const float SizeUvXCollapsed = 0.2478f;
		internal const float SizeUvXExpanded = 0.4956f;
		internal const float SizeUvY = 0.2244f;
		internal const float SizeUvYCrew = 0.26f;
		internal const float SizeUvYDetails = 0.32f;

		/// <summary>
		/// Controls what the status pane shows (vessel selector, details, effect settings) and
		/// which button toggles it.
		/// </summary>
		bool _expanded;
		bool _crewPanelOpen;
		KSAGEffectsLogicInstance _instance;
		Vehicle _selectedVehicle;
		string _controlledVehicleId;
		/// <summary>
		/// Keyed by KittenId, where true means the detail window is open. Entries stay after a
		/// vessel change but are only drawn for members of the current _crew.
		/// </summary>
		readonly Dictionary<string, bool> _crewDetailWindows = new Dictionary<string, bool>();
		/// <summary>
		/// Starts empty so the selector and roster work before the first Draw.
		/// </summary>
		IReadOnlyList<Vehicle> _vehicles = Array.Empty<Vehicle>();
		string _crewStatusMessage = string.Empty;
		IReadOnlyList<KSAGEffectsLogicInstance> _crew = Array.Empty<KSAGEffectsLogicInstance>();

		static float InterfaceScale
		{
			get { return ImGuiHelper.InterfaceScale; }
		}

		/// <summary>
		/// Used as the minimum height of crew detail windows, for example 360 px at an interface
		/// scale of 1.5.
		/// </summary>
		static float MinWindowHeight
		{
			get { return 240f * InterfaceScale; }
		}

		static float CrewDetailWindowWidth
		{
			get { return 380f * InterfaceScale; }
		}

		static float CrewDetailWindowHeight
		{
			get { return 460f * InterfaceScale; }
		}

		internal void OpenExpanded()
		{
			_expanded = true;
		}

		/// <summary>
		/// This updates selection and crew state for the frame and draws detail windows. It does
		/// not draw the main panel.
		/// </summary>
		internal void Draw(
			KSAGEffectsLogicInstance instance,
			string crewStatusMessage,
			IReadOnlyList<KSAGEffectsLogicInstance> crew,
			IReadOnlyList<Vehicle> vehicles,
			Vehicle controlledVehicle)
		{
			_vehicles = vehicles;
			// This is true whenever the controlled vessel's Id changes, including to or from null.
			// The selection then snaps back to the controlled vessel.
			bool selectionInvalidated = _controlledVehicleId != controlledVehicle?.Id;
			_controlledVehicleId = controlledVehicle?.Id;
			// Finds the previous selection again by Id in the new list, so a stale Vehicle object
			// is never kept. The result is null if that vessel has gone.
			Vehicle preservedVehicle = _selectedVehicle == null
				? null
				: vehicles.FirstOrDefault(vehicle => vehicle.Id == _selectedVehicle.Id);

			if (selectionInvalidated || preservedVehicle == null)
			{
				// With no controlled vessel this falls back to the first vehicle, and to null when
				// the list is empty.
				_selectedVehicle = controlledVehicle ?? vehicles.FirstOrDefault();
			}
			else
			{
				_selectedVehicle = preservedVehicle;
			}

			// Only the controlled vessel uses the data passed in by the caller.
			if (_selectedVehicle != null && _selectedVehicle.Id == _controlledVehicleId)
			{
				_instance = instance;
				_crew = crew;
				_crewStatusMessage = crewStatusMessage;
			}
			else if (_selectedVehicle != null)
			{
				List<KSAGEffectsLogicInstance> vehicleInstances = KSAGEffects.GetVehicleInstances(_selectedVehicle);
				// An EVA kitten's own logic instance is keyed by the vehicle Id. It gets that
				// vessel Id and is added to the list.
				if (_selectedVehicle is KittenEva)
				{
					KSAGEffectsLogicInstance evaInstance = KSAGEffects.GetLogicInstance(_selectedVehicle.Id);
					evaInstance.SetVesselId(_selectedVehicle.Id);
					vehicleInstances.Add(evaInstance);
				}
				_crew = vehicleInstances;
				// The member with the highest ConsciousnessLevel becomes the primary instance. An
				// empty crew leaves it null.
				_instance = vehicleInstances.Count == 0
					? null
					: vehicleInstances.MaxBy(member => member.ConsciousnessLevel);
				_crewStatusMessage =
					$"Viewing stats for {_selectedVehicle.Id}; this vessel is not controlled.";
			}
			else
			{
				_instance = null;
				_crew = Array.Empty<KSAGEffectsLogicInstance>();
				_crewStatusMessage = crewStatusMessage;
			}

			// Runs on every Draw, so detail windows stay visible even when the main panel is not
			// drawn.
			DrawCrewDetailWindows(_crew);
		}

		/// <summary>
		/// Draws the panel inside the canvas, keeping the canvas size in step with the roster and
		/// details flags on every frame (SetSizeUv ignores no-op changes). A button opens or closes
		/// the crew roster; below it, the status pane and roster side by side, or the status pane
		/// alone.
		/// </summary>
		internal void DrawCanvasContent(GEffectsCanvas canvas, float2 windowPosPixels, float2 windowSizePixels)
		{
			float pad = ConsoleStyle.ContentPaddingPx;
			float2 origin = new float2(windowPosPixels.X + pad, windowPosPixels.Y + pad);
			ImGui.SetCursorScreenPos(ref origin);
			if (ConsoleWidgets.Button(_crewPanelOpen ? "Hide crew" : "Show crew"))
			{
				_crewPanelOpen = !_crewPanelOpen;
			}
			canvas.SetSizeUv(_crewPanelOpen ? SizeUvXExpanded : SizeUvXCollapsed,
				_expanded ? SizeUvYDetails : _crewPanelOpen ? SizeUvYCrew : SizeUvY);

			float2 bodyMin = new float2(origin.X, ImGui.GetItemRectMax().Y + pad);
			if (!_crewPanelOpen)
			{
				ImGui.SetCursorScreenPos(ref bodyMin);
				DrawStatusPane(canvas, _instance, _crewStatusMessage);
				return;
			}
			float2 bodySize = new float2(windowSizePixels.X - pad * 2f,
				windowPosPixels.Y + windowSizePixels.Y - pad - bodyMin.Y);
			DrawCrewLayout(canvas, _instance, _crewStatusMessage, _crew, bodyMin, bodySize);
		}

		void DrawCrewLayout(
			GEffectsCanvas canvas,
			KSAGEffectsLogicInstance instance,
			string crewStatusMessage,
			IReadOnlyList<KSAGEffectsLogicInstance> crew,
			float2 bodyMin,
			float2 bodySize)
		{
			float pad = ConsoleStyle.ContentPaddingPx;
			// For example, with a body width of 600 and a pad of 8, the column is (600 - 16) * 0.5
			// = 292 and the crew width is 600 - 292 - 16 = 292.
			float columnWidth = (bodySize.X - pad * 2f) * 0.5f;
			float crewWidth = bodySize.X - columnWidth - pad * 2f;

			ImGui.SetCursorScreenPos(ref bodyMin);
			ImString statusChildId = "##GEffectsStatusPane";
			float2? statusSize = new float2(columnWidth, bodySize.Y);
			ImGui.BeginChild(statusChildId, ref statusSize, ImGuiChildFlags.None, ImGuiWindowFlags.NoBackground);
			DrawStatusPane(canvas, instance, crewStatusMessage);
			ImGui.EndChild();

			// The divider sits one pad right of the status column, and the roster starts one more
			// pad to the right of the divider.
			float columnLeft = bodyMin.X + columnWidth + pad;
			ImDrawListPtr drawList = ImGui.GetWindowDrawList();
			float2 dividerTop = new float2(columnLeft, bodyMin.Y);
			float2 dividerBottom = new float2(columnLeft, bodyMin.Y + bodySize.Y);
			uint dividerColor = ConsoleStyle.ApplyAlpha(ConsoleStyle.HairlineU32);
			drawList.AddLine(ref dividerTop, ref dividerBottom, dividerColor,
				ConsoleStyle.WindowBorderThicknessPx);

			float2 crewOrigin = new float2(columnLeft + pad, bodyMin.Y);
			ImGui.SetCursorScreenPos(ref crewOrigin);
			ImString crewChildId = "##GEffectsCrewRoster";
			float2? crewSize = new float2(crewWidth, bodySize.Y);
			ImGui.BeginChild(crewChildId, ref crewSize, ImGuiChildFlags.None, ImGuiWindowFlags.NoBackground);
			DrawCrewRoster(crew, instance);
			ImGui.EndChild();
		}

		void DrawStatusPane(
			GEffectsCanvas canvas,
			KSAGEffectsLogicInstance instance,
			string crewStatusMessage)
		{
			if (_expanded)
			{
				DrawVehicleSelector();
			}

			ConsoleWidgets.RegionHeader("CREW CONTROL");
			// Fmt doubles percent signs so the message shows them literally in a widget that takes
			// a format string.
			ImGui.TextWrapped(Fmt(crewStatusMessage));

			if (instance == null)
			{
				ConsoleWidgets.Rule();
				ImGui.Text("No crew physiological data is available.");
			}
			else
			{
				DrawInstanceSummary(instance);

				if (_expanded)
				{
					DrawInstanceDetails(instance);
				}
			}

			if (_expanded)
			{
				DrawEffectSettings();

				// Hiding details brings the height back to SizeUvYCrew or SizeUvY, matching the
				// crew panel flag.
				if (ConsoleWidgets.Button("Hide details"))
				{
					_expanded = false;
					canvas.SetSizeUv(_crewPanelOpen ? SizeUvXExpanded : SizeUvXCollapsed,
						_crewPanelOpen ? SizeUvYCrew : SizeUvY);
				}
			}
			else if (ConsoleWidgets.PrimaryButton("Show details"))
			{
				_expanded = true;
				// Showing details always uses SizeUvYDetails for the height, whatever the crew
				// panel state.
				canvas.SetSizeUv(_crewPanelOpen ? SizeUvXExpanded : SizeUvXCollapsed, SizeUvYDetails);
			}
		}

		void DrawVehicleSelector()
		{
			ConsoleWidgets.Rule();
			ConsoleWidgets.RegionHeader("VIEW VESSEL");
			ConsoleWidgets.Readout("Selected", _selectedVehicle?.Id ?? "Unavailable");

			// With zero or one vehicle there is nothing to cycle through, so the buttons are not
			// drawn.
			if (_vehicles.Count <= 1)
			{
				return;
			}

			// If the selection is not found in the list, stepping starts from index 0.
			int selectedIndex = 0;
			for (int index = 0; index < _vehicles.Count; index += 1)
			{
				if (_vehicles[index].Id == _selectedVehicle?.Id)
				{
					selectedIndex = index;
					break;
				}
			}

			ImGui.PushID("GEffectsVehicleSelector");
			if (ConsoleWidgets.Button("< Previous"))
			{
				// Adding Count keeps the index non-negative before the modulo. With 3 vehicles,
				// Previous from 0 gives (0 - 1 + 3) % 3 = 2, and Next from 2 gives (2 + 1 + 3) % 3
				// = 0.
				_selectedVehicle = _vehicles[(selectedIndex - 1 + _vehicles.Count) % _vehicles.Count];
			}

			ImGui.SameLine();
			if (ConsoleWidgets.Button("Next >"))
			{
				_selectedVehicle = _vehicles[(selectedIndex + 1 + _vehicles.Count) % _vehicles.Count];
			}
			ImGui.PopID();
		}

		void DrawEffectSettings()
		{
			ConsoleWidgets.Rule();
			ConsoleWidgets.RegionHeader("EFFECT SETTINGS");

			// Each label shows the state before the click, and a click flips the static flag on
			// KSAGEffects.
			if (ConsoleWidgets.Button("Global visual effects: " +
					(KSAGEffects.GlobalVisualEffectsEnabled ? "On" : "Off")))
			{
				KSAGEffects.GlobalVisualEffectsEnabled = !KSAGEffects.GlobalVisualEffectsEnabled;
			}

			if (ConsoleWidgets.Button("Global physiological effects: " +
					(KSAGEffects.GlobalPhysiologicalEffectsEnabled ? "On" : "Off")))
			{
				KSAGEffects.GlobalPhysiologicalEffectsEnabled =
					!KSAGEffects.GlobalPhysiologicalEffectsEnabled;
			}

			if (_selectedVehicle == null)
			{
				ImGui.TextDisabled("Select a vessel to change vessel-specific effects.");
				return;
			}
			ImGui.TextDisabled($"Vessel: {_selectedVehicle.Id}");

			// Per-vessel flags are read again by Id every frame, so the labels show any change on
			// the next frame.
			bool visualEnabled = KSAGEffects.IsVesselVisualEffectsEnabled(_selectedVehicle.Id);
			if (ConsoleWidgets.Button("This vessel's visual effects: " + (visualEnabled ? "On" : "Off")))
			{
				KSAGEffects.SetVesselVisualEffectsEnabled(_selectedVehicle.Id, !visualEnabled);
			}

			bool physiologicalEnabled =
				KSAGEffects.IsVesselPhysiologicalEffectsEnabled(_selectedVehicle.Id);
			if (ConsoleWidgets.Button("This vessel's physiological effects: " +
					(physiologicalEnabled ? "On" : "Off")))
			{
				KSAGEffects.SetVesselPhysiologicalEffectsEnabled(_selectedVehicle.Id,
					!physiologicalEnabled);
			}
		}

		void DrawCrewRoster(IReadOnlyList<KSAGEffectsLogicInstance> crew, KSAGEffectsLogicInstance primary)
		{
			ConsoleWidgets.RegionHeader("CREW");
			if (crew.Count == 0)
			{
				ImGui.Text("No crew assigned.");
				return;
			}

			foreach (KSAGEffectsLogicInstance member in crew)
			{
				// Scopes widget IDs to this member, so each row's button is distinct from the
				// others.
				ImGui.PushID(member.KittenId);
				if (ConsoleWidgets.Button(member.KittenId))
				{
					// The roster only opens a window. Closing it goes through the window's own
					// close control in DrawCrewDetailWindows.
					_crewDetailWindows[member.KittenId] = true;
				}

				// Compared by reference with the primary instance chosen in Draw.
				if (member == primary)
				{
					ImGui.SameLine();
					ImGui.AlignTextToFramePadding();
					ImGui.TextDisabled("main view");
				}

				if (member.IsUnconscious)
				{
					ImGui.SameLine();
					ImGui.AlignTextToFramePadding();
					ImGui.TextColored(ref ConsoleStyle.Danger, "unconscious");
				}

				if (!member.PhysiologyEnabled)
				{
					ImGui.SameLine();
					ImGui.AlignTextToFramePadding();
					ImGui.TextDisabled("fx off");
				}

				// P0 prints each fraction as a whole percentage, and Fmt escapes the percent
				// signs.
				ImGui.TextDisabled(Fmt($"consc. {member.ConsciousnessLevel:P0}   " +
					$"perf. {member.PhysModel.PerfusionLevel:P0}   " +
					$"O2 {member.BrainO2:P0}"));
				ImGui.Spacing();
				ImGui.PopID();
			}
		}

		void DrawCrewDetailWindows(IReadOnlyList<KSAGEffectsLogicInstance> crew)
		{
			foreach (KSAGEffectsLogicInstance member in crew)
			{
				bool isOpen;
				// Skips members with no entry or whose window was closed.
				if (!_crewDetailWindows.TryGetValue(member.KittenId, out isOpen) || !isOpen)
				{
					continue;
				}

				// The width is fixed at CrewDetailWindowWidth, and the height can grow from
				// MinWindowHeight with no upper limit.
				float2 minimumSize = new float2(CrewDetailWindowWidth, MinWindowHeight);
				float2 maximumSize = new float2(CrewDetailWindowWidth, float.MaxValue);
				ImGui.SetNextWindowSizeConstraints(ref minimumSize, ref maximumSize, null, default);
				// The window ID includes KittenId so each member gets a separate window. The
				// default size applies only on first use.
				if (ConsoleStyle.BeginWindow(
					$"KSAGEffectsCrewDetail_{member.KittenId}",
					member.KittenId,
					"GFX",
					ref isOpen,
					new float2(CrewDetailWindowWidth, CrewDetailWindowHeight),
					ImGuiWindowFlags.None,
					ImGuiCond.FirstUseEver,
					true))
				{
					ConsoleStyle.BeginBody();
					ConsoleStyle.PushWidgetStyle();
					DrawInstanceSummary(member);
					DrawInstanceDetails(member);
					ConsoleWidgets.Rule();
					ImGui.PushID(member.KittenId);
					// Shows Disable or Enable depending on member.Enabled. The label changes on
					// the next frame.
					if (member.Enabled)
					{
						if (ConsoleWidgets.DangerButton("Disable"))
						{
							member.Enabled = false;
						}
					}
					else
					{
						if (ConsoleWidgets.PositiveButton("Enable"))
						{
							member.Enabled = true;
						}
					}

					ImGui.SameLine();
					if (ConsoleWidgets.Button("Reset"))
					{
						member.Reset();
					}
					ImGui.PopID();
					ConsoleStyle.PopWidgetStyle();
					ConsoleStyle.EndBody();
					ConsoleStyle.BeginFooter();
					ConsoleStyle.FooterStatus("CREW DETAIL");
					ConsoleStyle.EndFooter();
					ConsoleStyle.EndWindow();
				}
				// Writes isOpen back even when BeginWindow returns false, so a close click
				// persists.
				_crewDetailWindows[member.KittenId] = isOpen;
			}
		}

		static void DrawInstanceSummary(KSAGEffectsLogicInstance instance)
		{
			ConsoleWidgets.Rule();
			ConsoleWidgets.Readout("Crew member", instance.KittenId);
			ConsoleWidgets.Readout("Current G load", $"{ResultantLoad(instance):F2} G");
			ConsoleWidgets.Readout("G-effects", instance.PhysiologyEnabled ? "Active" : "Disabled");
			DrawStatusBar("Consciousness", instance.ConsciousnessLevel);
			DrawStatusBar("Perfusion", instance.PhysModel.PerfusionLevel);
			DrawStatusBar("Brain oxygen", instance.BrainO2);
		}

		static void DrawInstanceDetails(KSAGEffectsLogicInstance instance)
		{
			ConsoleWidgets.Rule();
			ConsoleWidgets.RegionHeader("G-FORCE INPUTS");
			ConsoleWidgets.Readout("Gx", $"{instance.LastGx:F2}");
			ConsoleWidgets.Readout("Gy", $"{instance.LastGy:F2}");
			ConsoleWidgets.Readout("Gz", $"{instance.LastGz:F2}");
			ConsoleWidgets.Rule();
			ConsoleWidgets.RegionHeader("VISUAL EFFECTS");
			ConsoleWidgets.Readout("Tunnel vision", Fmt($"{instance.VisualTunnelVisionLevel:P0}"));
			ConsoleWidgets.Readout("Redout", Fmt($"{instance.VisualRedoutLevel:P0}"));
			ConsoleWidgets.Readout("Grayscale", Fmt($"{instance.VisualGrayscaleLevel:P0}"));
			ConsoleWidgets.Readout("Blur", Fmt($"{instance.VisualBlurLevel:P0}"));
			ConsoleWidgets.Readout("Film grain", Fmt($"{instance.VisualFilmGrainLevel:P0}"));
			ConsoleWidgets.Rule();
			ConsoleWidgets.Readout(
				"Simulation",
				instance.PhysiologyEnabled ? "Active" : "Paused (effects disabled)");
			ConsoleWidgets.Readout(
				"Consciousness",
				instance.IsUnconscious ? "Unconscious" : "Conscious");
		}

		static string Fmt(string text)
		{
			return text.Replace("%", "%%");
		}

		static void DrawStatusBar(string label, double value)
		{
			// Values outside 0 to 1 are drawn at the limits.
			double clamped = Math.Clamp(value, 0d, 1d);
			// A value of 0.25 or less uses Danger, up to 0.60 uses Pending, and anything above
			// uses Positive. For example, 0.60 is Pending and 0.61 is Positive.
			float4 statusColor = clamped <= 0.25
				? ConsoleStyle.Danger
				: clamped <= 0.60
					? ConsoleStyle.Pending
					: ConsoleStyle.Positive;
			ImGui.PushStyleColor(ImGuiCol.PlotHistogram, ref statusColor);
			float fraction = (float)clamped;
			float2? barSize = null;
			// The overlay text is empty because the label and value are drawn separately on top of
			// the bar.
			ImGui.ProgressBar(fraction, ref barSize, "");
			ImGui.PopStyleColor(1);

			string valueText = $"{clamped:P0}";
			float2 labelSize = ImGui.CalcTextSize(label, false, -1f);
			float2 valueSize = ImGui.CalcTextSize(valueText, false, -1f);
			// The item rectangle is the progress bar just drawn, so these calls must come right
			// after ProgressBar.
			float2 barMin = ImGui.GetItemRectMin();
			float2 barMax = ImGui.GetItemRectMax();
			// Centers the text vertically. For example, a 20 px bar with 14 px text starts the
			// text 3 px down.
			float overlayY = barMin.Y + (barMax.Y - barMin.Y - labelSize.Y) * 0.5f;
			float2 labelPosition = new float2(barMin.X + 4f, overlayY);
			float2 valuePosition = new float2(
				barMax.X - valueSize.X - 4f, overlayY);
			// Each chip extends 2 px to each side and 1 px above and below the text. It is
			// translucent black behind white text.
			float2 labelChipMin = new float2(labelPosition.X - 2f, overlayY - 1f);
			float2 labelChipMax = new float2(labelPosition.X + labelSize.X + 2f, overlayY + labelSize.Y + 1f);
			float2 valueChipMin = new float2(valuePosition.X - 2f, overlayY - 1f);
			float2 valueChipMax = new float2(valuePosition.X + valueSize.X + 2f, overlayY + valueSize.Y + 1f);
			ImDrawListPtr drawList = ImGui.GetWindowDrawList();
			ImColor8 chipColor = new ImColor8(0, 0, 0, 160);
			ImColor8 textColor = new ImColor8(255, 255, 255, 255);
			drawList.AddRectFilled(ref labelChipMin, ref labelChipMax, chipColor, 0f, ImDrawFlags.None);
			drawList.AddRectFilled(ref valueChipMin, ref valueChipMax, chipColor, 0f, ImDrawFlags.None);
			drawList.AddText(ref labelPosition, textColor, label);
			drawList.AddText(ref valuePosition, textColor, valueText);
		}

		/// <summary>
		/// Returns the Euclidean magnitude of the last G components. For example, (3, 4, 0) gives
		/// 5.
		/// </summary>
		internal static double ResultantLoad(KSAGEffectsLogicInstance instance)
		{
			return Math.Sqrt(instance.LastGx * instance.LastGx
				+ instance.LastGy * instance.LastGy
				+ instance.LastGz * instance.LastGz);
		}
	}
}
