    /*
     * Draws the on-screen HUD for the automatic gameplay modes (orbit and syndicate), plus
     * world-anchored nameplates over mode peds and vehicles. It also supplies the mode selector
     * and automatic-menu labels, hints and item counts, and the cycling helpers used to step
     * through option values. Each drawing method reads `activeMode` and picks between the orbit
     * and syndicate settings field by field. `DrawAutomaticModeHudMaybe` draws the corner panel
     * and the victory banner, then always calls `DrawModeNameplates`. That method filters by
     * range, projects each world position through `DrawModeNameplate`, and caps how many plates
     * are drawn.
     */
    using System.Collections.Generic;
    using GTA;
    using GTA.Math;
    using GTA.Native;
    using System;

    public partial class GarriBex : Script
    {
        /// <summary>
        /// Returns early unless an automatic mode is running. Any mode other than orbit takes every
        /// HUD setting from the syndicate fields. The try/catch keeps a drawing failure in the
        /// panel from also skipping the nameplate pass at the end.
        /// </summary>
        private void DrawAutomaticModeHudMaybe()
        {
            if (!IsAutomaticMode())
            {
                return;
            }

            try
            {
                bool orbit = activeMode == MODE_ORBIT;
                bool hudEnabled = orbit ? orbitShowHud : syndicateShowHud;
                if (hudEnabled)
                {
                    string side = orbit ? orbitHudSide : syndicateHudSide;
                    float scale = orbit ? orbitHudScale : syndicateHudScale;
                    float opacity = orbit ? orbitHudOpacity : syndicateHudOpacity;
                    int font = orbit ? orbitHudFont : syndicateHudFont;
                    int ar;
                    int ag;
                    int ab;
                    HudAccentRgb(orbit ? orbitHudAccent : syndicateHudAccent, out ar, out ag, out ab);
                    // The panel is anchored near one horizontal edge. Any side value other than
                    // "right" puts it on the left, at x 0.165.
                    float cx = side == "right" ? 0.835f : 0.165f;
                    float cy = 0.095f;
                    float w = 0.285f * scale;
                    float h = 0.066f * scale;
                    // Opacity is scaled and then clamped, so the panel never fully vanishes. With
                    // opacity 0.5, the panel alpha is 110 and the text alpha is 127. With opacity
                    // 0, they floor at 40 and 70.
                    int alpha = Clamp((int)(220.0f * opacity), 40, 235);
                    int textAlpha = Clamp((int)(255.0f * opacity), 70, 255);
                    DrawPanelRect(cx, cy, w, h, 5, 9, 18, alpha);
                    // The thin accent stripe sits on the panel's outer edge: the right border for
                    // a right-side panel, the left border otherwise.
                    float accentX = side == "right" ? cx + w * 0.5f - 0.004f : cx - w * 0.5f + 0.004f;
                    DrawPanelRect(accentX, cy, 0.008f, h, ar, ag, ab, textAlpha);
                    DrawPanelTextStyled(ActiveModeDisplayName(), cx - w * 0.5f + 0.018f, cy - 0.026f * scale, 0.32f * scale, 255, 255, 255, textAlpha, font);
                    // The orbit line counts living fighters, all fighters and queued spawns. The
                    // syndicate line counts living gang members, listed vehicles and living
                    // police.
                    string details = orbit ? CountAlive(orbitFighters) + " ALIVE · " + orbitFighters.Count + " TOTAL · Q " + modeSpawnQueue.Count : CountAlive(syndicateMembers) + " GANG · " + syndicateVehicles.Count + " CARS · " + CountAlive(syndicatePolice) + " POLICE";
                    DrawPanelTextStyled(details, cx - w * 0.5f + 0.018f, cy + 0.006f * scale, 0.245f * scale, 178, 194, 218, textAlpha, font);
                }

                // The victory banner is checked outside `hudEnabled`, so it still shows while the
                // HUD is switched off. It is drawn until the game clock passes
                // `orbitCelebrationUntil`.
                if (activeMode == MODE_ORBIT && orbitCelebrationUntil > Game.GameTime)
                {
                    DrawCenteredText("★ " + DisplayOwner(orbitVictoryOwner) + " ★", 0.5f, 0.16f, 0.55f, 255, 221, 92, 255);
                }
            }
            catch
            {
            }

            DrawModeNameplates();
        }

        /// <summary>
        /// Nameplates are drawn in three passes: mode peds, then (syndicate only) police, then
        /// (syndicate only) vehicles. All three share one `drawn` counter. Each pass stops at its
        /// own ceiling of 64, 72 and 80 respectively. So if 64 gang plates are drawn, police and
        /// vehicles get at most 8 more each.
        /// </summary>
        private void DrawModeNameplates()
        {
            if (activeMode == MODE_ORBIT && !orbitShowNameplates)
            {
                return;
            }
            if (activeMode == MODE_SYNDICATE && !syndicateShowNameplates)
            {
                return;
            }

            // Every mode except orbit uses `syndicateMembers` as the ped list.
            List<ModePed> list = activeMode == MODE_ORBIT ? orbitFighters : syndicateMembers;
            int drawn = 0;
            for (int i = 0; i < list.Count && drawn < 64; i++)
            {
                ModePed item = list[i];
                if (!ModePedAlive(item))
                {
                    continue;
                }
                Ped ped = item.Ped;
                if (!ModeNameplateInRange(ped.Position))
                {
                    continue;
                }
                // The plate is raised 1.25 units above the ped's position so it sits over the
                // head.
                Vector3 nameplatePos = ped.Position + new Vector3(0.0f, 0.0f, 1.25f);
                float hp = 0.0f;
                try
                {
                    // Health becomes a 0–1 fraction. `MaxHealth` is floored at 1 to avoid dividing
                    // by zero. If reading health throws, the plate still draws with an empty bar.
                    hp = Math.Max(0.0f, Math.Min(1.0f, ped.Health / (float)Math.Max(1, ped.MaxHealth)));
                }
                catch
                {
                }
                // In syndicate mode, team 2 members are labelled with the gang 2 weapon and all
                // other teams with the default syndicate weapon.
                string weapon = activeMode == MODE_ORBIT ? orbitDefaultWeapon : (item.Team == 2 ? syndicateGang2Weapon : syndicateDefaultWeapon);
                DrawModeNameplate(nameplatePos, item.Nickname, hp, false, item.Team, weapon);
                drawn++;
            }

            if (activeMode == MODE_SYNDICATE)
            {
                for (int i = 0; i < syndicatePolice.Count && drawn < 72; i++)
                {
                    ModePed item = syndicatePolice[i];
                    if (!ModePedAlive(item) || !ModeNameplateInRange(item.Ped.Position))
                    {
                        continue;
                    }
                    float hp = Math.Max(0.0f, Math.Min(1.0f, item.Ped.Health / (float)Math.Max(1, item.Ped.MaxHealth)));
                    DrawModeNameplate(item.Ped.Position + new Vector3(0.0f, 0.0f, 1.25f), "POLÍCIA", hp, true, 0, syndicatePoliceWeapon);
                    drawn++;
                }
            }

            if (activeMode == MODE_SYNDICATE)
            {
                for (int i = 0; i < syndicateVehicles.Count && drawn < 80; i++)
                {
                    ModeVehicle vehicleItem = syndicateVehicles[i];
                    if (!Exists(vehicleItem.Vehicle))
                    {
                        continue;
                    }
                    float hp = 1.0f;
                    try
                    {
                        // Engine health is divided by 1000 and clamped, so an engine at 650 shows
                        // a 0.65 bar. If the call throws, the bar stays full at 1.0.
                        hp = Math.Max(0.0f, Math.Min(1.0f, Function.Call<float>(Hash.GET_VEHICLE_ENGINE_HEALTH, vehicleItem.Vehicle.Handle) / 1000.0f));
                    }
                    catch
                    {
                    }
                    if (!ModeNameplateInRange(vehicleItem.Vehicle.Position))
                    {
                        continue;
                    }
                    // Vehicles without a nickname fall back to a fixed translated label. Vehicle
                    // plates sit 1.8 units up and carry no weapon text.
                    string vehicleName = string.IsNullOrWhiteSpace(vehicleItem.Nickname) ? Tr("LIVE VEHICLE", "CARRO DA LIVE", "COCHE LIVE", "VÉHICULE LIVE") : vehicleItem.Nickname;
                    DrawModeNameplate(vehicleItem.Vehicle.Position + new Vector3(0.0f, 0.0f, 1.8f), vehicleName, hp, false, vehicleItem.Team, "");
                    drawn++;
                }
            }
        }

        /// <summary>
        /// Range is the straight-line distance from the player character, compared against the
        /// mode's nameplate distance. If reading a position throws, the method returns true, so the
        /// plate is shown rather than hidden.
        /// </summary>
        private bool ModeNameplateInRange(Vector3 pos)
        {
            try
            {
                float max = activeMode == MODE_ORBIT ? orbitNameplateDistance : syndicateNameplateDistance;
                float d = (Game.Player.Character.Position - pos).Length();
                return d <= max;
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// The accent name first goes through `SafeHudAccent` with "violet" as the fallback. Any
        /// name not matched below ends in the violet RGB.
        /// </summary>
        private void HudAccentRgb(string accent, out int r, out int g, out int b)
        {
            string safe = SafeHudAccent(accent, "violet");
            if (safe == "cyan") { r = 34; g = 211; b = 238; return; }
            if (safe == "gold") { r = 245; g = 185; b = 55; return; }
            if (safe == "rose") { r = 244; g = 63; b = 94; return; }
            if (safe == "green") { r = 74; g = 222; b = 128; return; }
            r = 139; g = 92; b = 246;
        }

        /// <summary>
        /// Projects a world point to screen coordinates and draws an optional background card, a
        /// colour stripe, a label line and an optional health bar. Nothing is drawn when the point
        /// is off screen. Errors are swallowed so that one bad plate does not stop the others.
        /// </summary>
        private void DrawModeNameplate(Vector3 pos, string name, float health, bool police, int team, string weapon)
        {
            try
            {
                using (OutputArgument screenX = new OutputArgument())
                using (OutputArgument screenY = new OutputArgument())
                {
                    bool onScreen = Function.Call<bool>(Hash.GET_SCREEN_COORD_FROM_WORLD_COORD, pos.X, pos.Y, pos.Z, screenX, screenY);
                    if (!onScreen)
                    {
                        return;
                    }
                    float x = screenX.GetResult<float>();
                    float y = screenY.GetResult<float>();
                    // A null name becomes "viewer". Line breaks are flattened to spaces, and the
                    // name is cut to 28 characters before any team or weapon suffix is added.
                    string label = (name ?? "viewer").Replace("\r", " ").Replace("\n", " ");
                    if (label.Length > 28)
                    {
                        label = label.Substring(0, 28);
                    }
                    float nameScale = activeMode == MODE_ORBIT ? orbitNameplateScale : syndicateNameplateScale;
                    float nameOpacity = activeMode == MODE_ORBIT ? orbitNameplateOpacity : syndicateNameplateOpacity;
                    bool showCard = activeMode == MODE_ORBIT ? orbitNameplateShowCard : syndicateNameplateShowCard;
                    bool showHealth = activeMode == MODE_ORBIT ? orbitNameplateShowHealth : syndicateNameplateShowHealth;
                    bool showWeapon = activeMode == MODE_ORBIT ? orbitNameplateShowWeapon : syndicateNameplateShowWeapon;
                    bool showTeam = activeMode == MODE_ORBIT ? orbitNameplateShowTeam : syndicateNameplateShowTeam;
                    int nameplateFont = activeMode == MODE_ORBIT ? orbitHudFont : syndicateHudFont;
                    int ar; int ag; int ab;
                    HudAccentRgb(activeMode == MODE_ORBIT ? orbitHudAccent : syndicateHudAccent, out ar, out ag, out ab);
                    List<string> metaParts = new List<string>();
                    if (showTeam)
                    {
                        // The team tag is always "ARENA" in orbit. Otherwise it is "POLICE" for
                        // police plates, or "G" plus the team with a floor of 1, so team 0 reads
                        // "G1".
                        metaParts.Add(activeMode == MODE_ORBIT ? "ARENA" : (police ? "POLICE" : "G" + Math.Max(1, team)));
                    }
                    if (showWeapon && !string.IsNullOrWhiteSpace(weapon))
                    {
                        // The "WEAPON_" prefix is stripped for display, so "WEAPON_PISTOL" shows
                        // as "PISTOL".
                        metaParts.Add(weapon.Replace("WEAPON_", ""));
                    }
                    if (metaParts.Count > 0)
                    {
                        label = label + " · " + string.Join(" · ", metaParts.ToArray());
                    }
                    int bgAlpha = Clamp((int)(178.0f * nameOpacity), 25, 230);
                    int textAlpha = Clamp((int)(235.0f * nameOpacity), 60, 255);
                    int barAlphaBg = Clamp((int)(220.0f * nameOpacity), 40, 245);
                    // The card width grows with label length and is clamped between 0.055 and
                    // 0.28. At scale 1, a 20-character label gives 0.060 + 20 × 0.0035 = 0.13.
                    float panelWidth = Math.Max(0.055f, Math.Min(0.28f, (0.060f + label.Length * 0.0035f) * nameScale));
                    float panelHeight = 0.036f * nameScale;
                    if (showCard)
                    {
                        DrawPanelRect(x, y, panelWidth, panelHeight, 4, 8, 16, bgAlpha);
                    }
                    // Police plates use a fixed blue stripe instead of the HUD accent colour.
                    DrawPanelRect(x - panelWidth * 0.5f + 0.003f, y, 0.006f * nameScale, 0.032f * nameScale, police ? 75 : ar, police ? 145 : ag, police ? 255 : ab, textAlpha);
                    DrawModeCenteredText(label, x, y - 0.011f * nameScale, 0.25f * nameScale, 255, 255, 255, textAlpha, nameplateFont);
                    if (showHealth)
                    {
                        float barY = y + 0.025f * nameScale;
                        DrawPanelRect(x, barY, panelWidth * 0.84f, 0.006f * nameScale, 35, 39, 47, barAlphaBg);
                        // The fill is left-aligned inside the centred background track. Its left
                        // edge is at x − 0.42 × panelWidth, and its centre is offset by half the
                        // fill width. Health above 0.45 draws green; 0.45 and below draws red.
                        float w = panelWidth * 0.84f * health;
                        if (w > 0.001f)
                        {
                            DrawPanelRect(x - panelWidth * 0.42f + w * 0.5f, barY, w, 0.005f * nameScale, health > 0.45f ? 82 : 230, health > 0.45f ? 220 : 94, health > 0.45f ? 132 : 80, barAlphaBg);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Configures the native text state, then draws one centred string at (x, y). The font
        /// index is clamped to 0–7, and centring is switched back off afterwards.
        /// </summary>
        private void DrawModeCenteredText(string text, float x, float y, float scale, int r, int g, int b, int a, int font)
        {
            Function.Call(Hash.SET_TEXT_FONT, Clamp(font, 0, 7));
            Function.Call(Hash.SET_TEXT_SCALE, 0.0f, scale);
            Function.Call(Hash.SET_TEXT_COLOUR, r, g, b, a);
            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
            Function.Call(Hash.SET_TEXT_CENTRE, false);
        }

        private int CountAliveModePeds(List<ModePed> list)
        {
            return CountAlive(list);
        }

        /// <summary>
        /// Counts entries whose `Vehicle` passes `Exists`. An empty list gives 0.
        /// </summary>
        private int CountValidModeVehicles(List<ModeVehicle> list)
        {
            int c = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (Exists(list[i].Vehicle))
                {
                    c++;
                }
            }
            return c;
        }

        /// <summary>
        /// The mode selector has three rows: 0 shows the active mode, 1 starts KOTH and 2 stops the
        /// active mode. Any other index gets an empty string.
        /// </summary>
        private string ModeSelectorItemLabel(int item)
        {
            if (item == 0) return Tr("Active mode", "Modo ativo", "Modo activo", "Mode actif");
            if (item == 1) return "KOTH";
            if (item == 2) return Tr("Stop KOTH", "Desativar KOTH", "Detener KOTH", "Arrêter KOTH");
            return "";
        }

        private string ModeSelectorItemValue(int item)
        {
            if (item == 0) return ActiveModeDisplayName();
            if (item == 1) return activeMode == MODE_KOTH ? Tr("ACTIVE", "ATIVO", "ACTIVO", "ACTIF") : "ENTER";
            if (item == 2) return activeMode == MODE_NONE ? Tr("IDLE", "INATIVO", "INACTIVO", "INACTIF") : "ENTER";
            return "";
        }

        /// <summary>
        /// Only items 1 and 2 perform an action. Every item, including 0, then leaves the category
        /// and resets the menu cursor and category to 0.
        /// </summary>
        private void ActivateModeSelectorItem(int item)
        {
            if (item == 1)
            {
                StartGameplayMode(MODE_KOTH);
            }
            else if (item == 2)
            {
                StopActiveGameplayMode(false);
            }
            menuInCategory = false;
            menuIndex = 0;
            menuCategoryIndex = 0;
        }
        /// <summary>
        /// Category names depend on the active mode. Orbit uses indexes 1–4 and syndicate uses 1–5.
        /// In any other mode, only index 1 ("SYSTEM") has a name, and unmatched indexes return an
        /// empty string.
        /// </summary>
        private string AutomaticMenuCategoryName(int index)
        {
            if (activeMode == MODE_ORBIT)
            {
                if (index == 1) return Tr("ARENA / SPAWN", "ARENA / SPAWN", "ARENA / SPAWN", "ARÈNE / SPAWN");
                if (index == 2) return Tr("CAMERA / HUD", "CÂMERA / HUD", "CÁMARA / HUD", "CAMÉRA / HUD");
                if (index == 3) return Tr("VICTORY / CLEANUP", "VITÓRIA / LIMPEZA", "VICTORIA / LIMPIEZA", "VICTOIRE / NETTOYAGE");
                if (index == 4) return Tr("SYSTEM", "SISTEMA", "SISTEMA", "SYSTÈME");
            }
            if (activeMode == MODE_SYNDICATE)
            {
                if (index == 1) return Tr("GANG / MOVEMENT", "GANGUE / MOVIMENTO", "PANDILLA / MOVIMIENTO", "GANG / MOUVEMENT");
                if (index == 2) return Tr("FAVOR / ALLIES", "A FAVOR / ALIADOS", "A FAVOR / ALIADOS", "FAVEUR / ALLIÉS");
                if (index == 3) return Tr("AGAINST / POLICE", "CONTRA / POLÍCIA", "CONTRA / POLICÍA", "CONTRE / POLICE");
                if (index == 4) return Tr("CAMERA / HUD", "CÂMERA / HUD", "CÁMARA / HUD", "CAMÉRA / HUD");
                if (index == 5) return Tr("SYSTEM", "SISTEMA", "SISTEMA", "SYSTÈME");
            }
            if (index == 1)
            {
                return Tr("SYSTEM", "SISTEMA", "SISTEMA", "SYSTÈME");
            }
            return "";
        }

        /// <summary>
        /// In orbit and syndicate, every index not matched explicitly falls through to the system
        /// hint. Any other mode always gets the "no mode active" hint.
        /// </summary>
        private string AutomaticMenuCategoryHint(int index)
        {
            if (activeMode == MODE_ORBIT)
            {
                if (index == 1) return Tr("Fighters, health and arena radius", "Lutadores, vida e raio da arena", "Luchadores, vida y radio", "Combattants, vie et rayon");
                if (index == 2) return Tr("Cinematic orbit camera and nameplates", "Câmera orbital e nomes", "Cámara orbital y nombres", "Caméra orbitale et noms");
                if (index == 3) return Tr("Dead cleanup, celebration and victory audio", "Limpeza, comemoração e áudio da vitória", "Limpieza, celebración y audio", "Nettoyage, célébration et audio");
                return Tr("Status, clear, save and stop", "Status, limpar, salvar e parar", "Estado, limpiar, guardar y parar", "État, nettoyer, sauvegarder et arrêter");
            }
            if (activeMode == MODE_SYNDICATE)
            {
                if (index == 1) return Tr("Gang size, health, speed and formation", "Tamanho, vida, velocidade e formação", "Tamaño, vida, velocidad y formación", "Taille, vie, vitesse et formation");
                if (index == 2) return Tr("Spawn allies, vehicles, weapons, heal and repair", "NPCs, carros, armas, cura e reparo", "NPCs, coches, armas, cura y reparación", "PNJ, voitures, armes, soins et réparation");
                if (index == 3) return Tr("Police, obstacles and anti-gang actions", "Polícia, obstáculos e ações contra", "Policía, obstáculos y acciones contra", "Police, obstacles et actions adverses");
                if (index == 4) return Tr("Follow camera and viewer health bars", "Câmera e barras de vida", "Cámara y barras de vida", "Caméra et barres de vie");
                return Tr("Status, clear, save and stop", "Status, limpar, salvar e parar", "Estado, limpiar, guardar y parar", "État, nettoyer, sauvegarder et arrêter");
            }
            return Tr("No gameplay mode is active", "Nenhum modo de gameplay está ativo", "No hay modo activo", "Aucun mode actif");
        }

		/// <summary>
		/// Maps the stored role string to a display name. Any unrecognised value is shown as
		/// neutral/spectator.
		/// </summary>
		private string SyndicatePlayerRoleName()
		{
			if (syndicatePlayerRole == "gang1") return Tr("GANG 1 LEADER", "LÍDER GANGUE 1", "LÍDER PANDILLA 1", "CHEF GANG 1");
			if (syndicatePlayerRole == "gang2") return Tr("GANG 2 LEADER", "LÍDER GANGUE 2", "LÍDER PANDILLA 2", "CHEF GANG 2");
			if (syndicatePlayerRole == "police") return Tr("POLICE LEADER", "LÍDER POLÍCIA", "LÍDER POLICÍA", "CHEF POLICE");
			return Tr("NEUTRAL / SPECTATOR", "NEUTRO / ESPECTADOR", "NEUTRO / ESPECTADOR", "NEUTRE / SPECTATEUR");
		}

		/// <summary>
		/// Steps through the four roles with wraparound. Adding `Length - 1` instead of subtracting
		/// 1 keeps the index non-negative: from "neutral" (0), a negative delta gives (0 + 3) % 4 =
		/// 3, "police". An unknown current role is treated as index 0, and a delta of zero counts
		/// as forward. After the change, player participation and blips are refreshed and a
		/// notification is queued.
		/// </summary>
		private void CycleSyndicatePlayerRole(int delta)
		{
			string[] roles = new string[] { "neutral", "gang1", "gang2", "police" };
			int i = Array.IndexOf(roles, syndicatePlayerRole);
			if (i < 0) i = 0;
			syndicatePlayerRole = roles[(i + (delta < 0 ? roles.Length - 1 : 1)) % roles.Length];
			ApplySyndicatePlayerParticipation();
			RefreshSyndicateBlips(true);
			QueueNotification("~b~GARRIBEX~w~ • " + Tr("Player role: ", "Papel do player: ", "Rol del jugador: ", "Rôle joueur : ") + SyndicatePlayerRoleName());
		}

        /// <summary>
        /// Uses the same wraparound stepping over the five accent names. An unknown current value
        /// is treated as "violet", so stepping forward from it gives "cyan".
        /// </summary>
        private string CycleHudAccent(string current, int delta)
        {
            string[] accents = new string[] { "violet", "cyan", "gold", "rose", "green" };
            int i = Array.IndexOf(accents, current);
            if (i < 0) i = 0;
            return accents[(i + (delta < 0 ? accents.Length - 1 : 1)) % accents.Length];
        }

        private string CycleModeCamera(string current, int delta, bool orbit)
        {
            // Orbit and syndicate each have their own list of four camera presets. The same
            // stepping rule applies, with unknown values treated as the first entry.
            string[] cams = orbit ? new string[] { MODE_ORBIT, "close", "top", "cinematic" } : new string[] { "action", "convoy", "close", "high" };
            int i = Array.IndexOf(cams, current);
            if (i < 0) i = 0;
            return cams[(i + (delta < 0 ? cams.Length - 1 : 1)) % cams.Length];
        }

        /// <summary>
        /// A general form of the cycling above over any list of values passed in. An empty list
        /// would make the modulo divide by zero.
        /// </summary>
        private string CycleStringValue(string current, int delta, params string[] values)
        {
            int i = Array.IndexOf(values, current);
            if (i < 0) i = 0;
            return values[(i + (delta < 0 ? values.Length - 1 : 1)) % values.Length];
        }

        /// <summary>
        /// Returns how many rows each automatic-menu category holds for the current mode. Two
        /// fallbacks apply: when no mode is active, category 1 has 2 rows; any unmatched
        /// combination returns 1.
        /// </summary>
        private int AutomaticMenuCategoryItemCount(int category)
        {
            if (activeMode == MODE_ORBIT)
            {
                if (category == 1) return 18;
                if (category == 2) return 18;
                if (category == 3) return 6;
                if (category == 4) return 4;
            }
            if (activeMode == MODE_SYNDICATE)
            {
                if (category == 1) return 28;
                if (category == 2) return 11;
                if (category == 3) return 15;
                if (category == 4) return 21;
                if (category == 5) return 4;
            }
            if (activeMode == MODE_NONE && category == 1)
            {
                return 2;
            }
            return 1;
        }
    }
