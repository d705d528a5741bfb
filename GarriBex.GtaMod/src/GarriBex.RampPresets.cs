/*
 * Draws a short-lived interaction notice, applies numbered ramp presets and KOTH course presets,
 * and cycles container models and color modes. Every preset or cycle change ends in
 * ApplyMenuGeometryChange. That call refits the containers from the measured dimensions, clears
 * menuDirty and requests an autosave. It then starts a live ramp update when ramp mode is on and a
 * ramp exists or is being built. MarkMenuSettingChanged is a lighter path that only clears the
 * flag and autosaves.
 */
using System;
using GTA;

public partial class GarriBex : Script
{
   private void DrawInteractionOverlayMaybe()
   {
      var dc = DisplayConfig("interaction");
      // When an "interaction" display config exists and is enabled, this panel is skipped
      // entirely.
      if (dc != null && dc.Enabled) return;

      // The notice stays up only while messages are switched on, a message is present, and less
      // than 4500 ms of game time has passed since it was posted.
      if (!showInteractionMessages || string.IsNullOrWhiteSpace(lastInteraction) || Game.GameTime - lastInteractionNotificationAt > 4500)
      {
         return;
      }

      float x = notificationX;
      float y = notificationY;
      float w = 0.470f;
      float h = 0.083f;

      DrawPanelRect(x, y, w, h, 6, 11, 22, 226);
      // Positions are offset by half the width from x, so x is the panel's centre; this 0.008-wide
      // accent bar is centred 0.004 inside the left edge, sitting flush against it.
      DrawPanelRect(x - w * 0.5f + 0.004f, y, 0.008f, h, 129, 81, 235, 255);
      DrawPanelText(Tr("GARRIBEX  •  INTERACTION", "GARRIBEX  •  INTERAÇÃO", "GARRIBEX  •  INTERACCIÓN", "GARRIBEX  •  INTERACTION"), x - w * 0.5f + 0.020f, y - 0.028f, 0.290f, 204, 188, 255, 255);
      DrawPanelText(lastInteraction, x - w * 0.5f + 0.020f, y + 0.004f, 0.320f, 255, 255, 255, 255);
   }
   
   private void ApplyPreset(int index)
   {
      // Wraps the index into 0–9 for any input from -10 upward, e.g. -1 gives 9 and 10 gives 0; at
      // -11 or below the C# remainder stays negative and falls through to the final branch.
      rampPresetIndex = (index + 10) % 10;

      if (rampPresetIndex == 0)
      {
         rampLengthMeters = 360.0f;
         floorColumns = 5;
         rampAngleDegrees = 9.5f;
         sideWallLeanDegrees = 10.0f;
         startPlatformAngleDegrees = 5.0f;
      }
      else if (rampPresetIndex == 1)
      {
         rampLengthMeters = 430.0f;
         floorColumns = 5;
         rampAngleDegrees = 12.0f;
         sideWallLeanDegrees = 16.0f;
         startPlatformAngleDegrees = 6.0f;
      }
      else if (rampPresetIndex == 2)
      {
         rampLengthMeters = 520.0f;
         floorColumns = 6;
         rampAngleDegrees = 20.0f;
         sideWallLeanDegrees = 22.0f;
         startPlatformAngleDegrees = 8.0f;
      }
      else if (rampPresetIndex == 3)
      {
         rampLengthMeters = 480.0f;
         floorColumns = 5;
         rampAngleDegrees = 16.0f;
         sideWallLeanDegrees = 18.0f;
         startPlatformAngleDegrees = 7.0f;
      }
      else if (rampPresetIndex == 4)
      {
         rampLengthMeters = 390.0f;
         floorColumns = 5;
         rampAngleDegrees = 45.0f;
         sideWallLeanDegrees = 32.0f;
         startPlatformAngleDegrees = 10.0f;
      }
      else if (rampPresetIndex == 5)
      {
         rampLengthMeters = 560.0f;
         floorColumns = 6;
         rampAngleDegrees = 28.0f;
         sideWallLeanDegrees = 28.0f;
         startPlatformAngleDegrees = 9.0f;
      }
      else if (rampPresetIndex == 6)
      {
         rampLengthMeters = 300.0f;
         floorColumns = 4;
         rampAngleDegrees = 7.0f;
         sideWallLeanDegrees = 8.0f;
         startPlatformAngleDegrees = 4.0f;
      }
      else if (rampPresetIndex == 7)
      {
         rampLengthMeters = 650.0f;
         floorColumns = 8;
         rampAngleDegrees = 14.0f;
         sideWallLeanDegrees = 14.0f;
         startPlatformAngleDegrees = 6.0f;
      }
      else if (rampPresetIndex == 8)
      {
         rampLengthMeters = 420.0f;
         floorColumns = 5;
         rampAngleDegrees = 55.0f;
         sideWallLeanDegrees = 38.0f;
         startPlatformAngleDegrees = 12.0f;
      }
      else
      {
         // Index 9, plus any value not matched above, gets the longest ramp at 900 m.
         rampLengthMeters = 900.0f;
         floorColumns = 6;
         rampAngleDegrees = 11.0f;
         sideWallLeanDegrees = 12.0f;
         startPlatformAngleDegrees = 5.0f;
      }

      // These seam, gap, platform and transition values are the same for every preset and are
      // reset each time one is applied.
      centerProtectionEvery = 0;
      startPlatformRows = 1;
      finishPlatformRows = 3;
      // Keeps the finish platform at least 7 columns and two wider than the floor, e.g. 8 floor
      // columns give 10 and 5 give 7.
      finishPlatformColumns = System.Math.Max(7, floorColumns + 2);
      seamOverlapMeters = 0.045f;
      laneOverlapMeters = 0.0f;
      seamGapMeters = 0.0f;
      laneGapMeters = 0.004f;
      sideWallInset = 0.0f;
      startTransitionOverlapMeters = 0.16f;
      finishTransitionOverlapMeters = 0.20f;

      ApplyContainerFit(measuredContainerLength, measuredContainerWidth, measuredContainerHeight, false);
      ApplyMenuGeometryChange();
   }

   private void CycleContainer(int delta)
   {
      // Array order defines the cycle order in both directions.
      string[] modelList = new string[] { "prop_container_05a", "prop_container_05mb", "prop_container_03b", "prop_container_01a", "prop_container_01b" };
      int index = System.Array.IndexOf(modelList, containerModel);
      if (index < 0) index = 0;
      // Adding the length keeps the sum non-negative for a delta down to minus the length, e.g.
      // index 0 with delta -1 gives (0-1+5)%5 = 4, "prop_container_01b".
      index = (index + delta + modelList.Length) % modelList.Length;
      containerModel = modelList[index];
      ApplyMenuGeometryChange();
   }

   private void CycleSecondaryContainer(int delta)
   {
      string[] modelList = new string[] { "prop_container_05a", "prop_container_05mb", "prop_container_03b", "prop_container_01a", "prop_container_01b" };
      int index = System.Array.IndexOf(modelList, containerModelSecondary);
      // An unrecognised secondary model starts from index 2 rather than 0, so delta +1 lands on
      // index 3.
      if (index < 0) index = 2;
      index = (index + delta + modelList.Length) % modelList.Length;
      containerModelSecondary = modelList[index];
      ApplyMenuGeometryChange();
   }

   private void CycleColorMode(int delta)
   {
      string[] modes = new string[] { "single", "checker", "rows", "columns" };
      int index = System.Array.IndexOf(modes, containerColorMode);
      if (index < 0) index = 0;
      index = (index + delta + modes.Length) % modes.Length;
      containerColorMode = modes[index];
      ApplyMenuGeometryChange();
   }

   private string ColorModeName()
   {
      if (containerColorMode == "checker") return Tr("CHECKER", "XADREZ", "AJEDREZ", "DAMIER");
      if (containerColorMode == "rows") return Tr("ROWS", "FILEIRAS", "FILAS", "RANGÉES");
      if (containerColorMode == "columns") return Tr("COLUMNS", "COLUNAS", "COLUMNAS", "COLONNES");
      // "single" and any unrecognised mode both show as a single color.
      return Tr("SINGLE COLOR", "COR ÚNICA", "COLOR ÚNICO", "COULEUR UNIQUE");
   }

   private string ContainerDisplayName(string model)
   {
      if (model == "prop_container_05mb") return "05MB";
      if (model == "prop_container_03b") return "03B";
      if (model == "prop_container_01a") return "01A";
      if (model == "prop_container_01b") return "01B";
      // Any model not listed above, including "prop_container_05a", displays as 05A.
      return "05A";
   }

   private void ApplyMenuGeometryChange()
   {      
      ApplyContainerFit(measuredContainerLength, measuredContainerWidth, measuredContainerHeight, false);
      menuDirty = false;
      RequestRuntimeSave("autosave");
      
      // A live rebuild runs only when ramp mode is on and a ramp is already spawned or still being
      // built; otherwise the new settings wait for the next build.
      if (rampModeEnabled && (rampProps.Count > 0 || rampBuilding))
      {
        BeginLiveRampUpdate();
      }
   }

   /// <summary>
   /// The track presets ("sprint", "circuit") set a 1° angle and the vehicle track fields. The ramp
   /// presets leave the vehicle track fields unchanged. Any other preset value gets the default 10°
   /// ramp.
   /// </summary>
   private void ApplyKothCoursePreset()
   {
      if (coursePreset == "sprint")
      {
         courseMode = "track";
         rampAngleDegrees = 1.0f;
         rampLengthMeters = 680.0f;
         floorColumns = 7;
         vehicleTrackProfile = "speed";
         vehicleTrackWaveAmplitudeMeters = 2.2f;
         vehicleTrackWaveLengthMeters = 120.0f;
         vehicleTrackObstacleDensity = 1;
      }
      else if (coursePreset == "circuit")
      {
         courseMode = "track";
         rampAngleDegrees = 1.0f;
         rampLengthMeters = 920.0f;
         floorColumns = 8;
         vehicleTrackProfile = "wave";
         vehicleTrackWaveAmplitudeMeters = 3.4f;
         vehicleTrackWaveLengthMeters = 96.0f;
         vehicleTrackObstacleDensity = 2;
      }
      else if (coursePreset == "mega-ramp")
      {
         courseMode = "ramp";
         rampAngleDegrees = 18.0f;
         rampLengthMeters = 650.0f;
         floorColumns = 5;
      }
      else
      {
         courseMode = "ramp";
         rampAngleDegrees = 10.0f;
         rampLengthMeters = 480.0f;
         floorColumns = 6;
      }
      ApplyMenuGeometryChange();
   }

   private void MarkMenuSettingChanged()
   {
      // Unlike ApplyMenuGeometryChange, this neither refits containers nor triggers a live ramp
      // update.
      menuDirty = false;
      RequestRuntimeSave("autosave");
   }
}
