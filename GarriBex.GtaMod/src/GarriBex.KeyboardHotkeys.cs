/*
 * Routes keyboard input for the mod and describes the on-screen menu that this input drives.
 * OnKeyDown tries handlers in a fixed order: pending key capture for animation hotkeys, then
 * animation shortcuts, then the global keys (F5 for KOTH, Alt+F11 for respawn, F11 for the menu,
 * plus and minus for wins), and menu navigation only while the menu is open. The menu layout comes
 * from MenuCategoryCount, MenuCategoryName, MenuCategoryHint and CategoryItemCount, which depend
 * on activeMode and hand non-KOTH modes to the Automatic* methods. The rest are label helpers,
 * value cyclers over fixed string lists, and getters and setters that pick one of three
 * viewer-label field sets by viewerLabelProfileIndex.
 */
#pragma warning disable 0162
using System;
using System.Drawing;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Screen = GTA.UI.Screen;
using System.Windows.Forms;

public partial class GarriBex
{
    /// <summary>
    /// Upper-cases the preset name, with null treated as empty, maps it to a world scenario and
    /// starts that scenario in place on the player ped. Names not in the switch fall to the
    /// cheering scenario, as CELEBRATE, CLAP and CHEER do. Returns false when there is no player
    /// ped, when the player is in a vehicle, or when anything throws, so the caller can tell
    /// whether an animation actually began.
    /// </summary>
    private bool PlayAnimationPreset(string preset)
    {
        try
        {
            Ped player = Game.Player.Character;
            // The vehicle check runs before StopPlayerAnimation, so a press while driving leaves
            // any running animation untouched.
            if (player == null || player.CurrentVehicle != null) return false;
            // Whatever animation is running is stopped before the new scenario is started.
            StopPlayerAnimation();
            string scenario;
            string normalized = (preset ?? "").ToUpperInvariant();
            switch (normalized)
            {
                case "CELEBRATE": scenario = "WORLD_HUMAN_CHEERING"; break;
                case "TAUNT": scenario = "WORLD_HUMAN_HANG_OUT_STREET"; break;
                case "SAD": scenario = "WORLD_HUMAN_STAND_IMPATIENT"; break;
                case "DANCE": case "PARTY": scenario = "WORLD_HUMAN_PARTYING"; break;
                case "FLEX": scenario = "WORLD_HUMAN_MUSCLE_FLEX"; break;
                case "CLAP": scenario = "WORLD_HUMAN_CHEERING"; break;
                case "SALUTE": scenario = "WORLD_HUMAN_COP_IDLES"; break;
                case "PUSHUPS": scenario = "WORLD_HUMAN_PUSH_UPS"; break;
                case "SITUPS": scenario = "WORLD_HUMAN_SIT_UPS"; break;
                case "YOGA": scenario = "WORLD_HUMAN_YOGA"; break;
                case "JOG": scenario = "WORLD_HUMAN_JOG_STANDING"; break;
                case "BINOCULARS": scenario = "WORLD_HUMAN_BINOCULARS"; break;
                case "CAMERA": scenario = "WORLD_HUMAN_PAPARAZZI"; break;
                case "MUSIC": scenario = "WORLD_HUMAN_MUSICIAN"; break;
                case "CHEER": scenario = "WORLD_HUMAN_CHEERING"; break;
                case "GUARD": scenario = "WORLD_HUMAN_GUARD_STAND"; break;
                case "LEAN": scenario = "WORLD_HUMAN_LEANING"; break;
                case "TOURIST": scenario = "WORLD_HUMAN_TOURIST_MAP"; break;
                case "DRINK": scenario = "WORLD_HUMAN_DRINKING"; break;
                default: scenario = "WORLD_HUMAN_CHEERING"; break;
            }
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, player.Handle, scenario, 0, true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns true when the key was consumed as an animation command. It returns false while the
    /// menu is open, so the key falls through to menu navigation in OnKeyDown.
    /// </summary>
    private bool HandleAnimationHotkey(Keys key)
    {
        if (menuOpen) return false;
        // The cancel key is checked before the shortcut list, so if a shortcut has the same key,
        // the press cancels instead of playing.
        if (key == animationCancelKey)
        {
            StopPlayerAnimation();
            QueueNotification("~b~GarriBex:~w~ " + Tr("animation cancelled.", "animação cancelada.", "animación cancelada.", "animation annulée."));
            return true;
        }

        // Slots are scanned in list order, and the first enabled slot bound to the key decides the
        // result. Later slots with the same key are never reached.
        for (int i = 0; i < animationShortcuts.Count; i++)
        {
            AnimationShortcut slot = animationShortcuts[i];
            if (!slot.Enabled || slot.Key != key) continue;
            // A second press of the key that started the current animation stops it instead of
            // restarting it.
            if (activeAnimationKey == key)
            {
                StopPlayerAnimation();
                QueueNotification("~b~GarriBex:~w~ " + Tr("animation cancelled.", "animação cancelada.", "animación cancelada.", "animation annulée."));
            }
            else
            {
                // The key is stored only when the animation started, so a press in a vehicle
                // leaves the next press of this key free to play it.
                if (PlayAnimationPreset(slot.Preset)) activeAnimationKey = key;
            }
            // The key counts as consumed even when PlayAnimationPreset returned false, so it is
            // not also handled as a menu or function key.
            return true;
        }
        return false;
    }

    /// <summary>
    /// Acts only while one of the two capture flags is set, and then consumes every key press.
    /// Escape clears both flags. F5 and F11 are refused without clearing any flag, so capture stays
    /// pending for the next key. Any other key is stored as the cancel key or as the current
    /// shortcut's key, and a runtime save is requested.
    /// </summary>
    private bool CaptureAnimationKeyMaybe(KeyEventArgs e)
    {
        if (!waitingAnimationKeyCapture && !waitingCancelKeyCapture) return false;
        if (e.KeyCode == Keys.Escape)
        {
            waitingAnimationKeyCapture = false;
            waitingCancelKeyCapture = false;
            QueueNotification("~y~GarriBex:~w~ " + Tr("key capture cancelled.", "captura de tecla cancelada.", "captura de tecla cancelada.", "capture de touche annulée."));
            return true;
        }
        // These two keys are refused because OnKeyDown uses them for the KOTH toggle and the menu.
        if (e.KeyCode == Keys.F5 || e.KeyCode == Keys.F11)
        {
            QueueNotification("~r~GarriBex:~w~ " + Tr("F5/F11 are reserved.", "F5/F11 são reservadas.", "F5/F11 están reservadas.", "F5/F11 sont réservées."));
            return true;
        }
        // If both flags are set, the cancel key is captured first. Only the cancel flag is
        // cleared, so the following key press goes to the shortcut capture.
        if (waitingCancelKeyCapture)
        {
            animationCancelKey = e.KeyCode;
            waitingCancelKeyCapture = false;
            MarkMenuSettingChanged();
            RequestRuntimeSave("animation-key");
            QueueNotification("~g~GarriBex:~w~ " + Tr("cancel key = ", "tecla de cancelar = ", "tecla de cancelar = ", "touche d’annulation = ") + e.KeyCode.ToString());
            return true;
        }
        // The key is written into the shortcut object that CurrentAnimationShortcut returns. A key
        // already bound to another slot is accepted; HandleAnimationHotkey then acts on the first
        // enabled slot holding it.
        AnimationShortcut target = CurrentAnimationShortcut();
        target.Key = e.KeyCode;
        waitingAnimationKeyCapture = false;
        MarkMenuSettingChanged();
        RequestRuntimeSave("animation-key");
        QueueNotification("~g~GarriBex:~w~ " + target.Name + " = " + e.KeyCode.ToString());
        return true;
    }

    /// <summary>
    /// Each branch that consumes the key sets both Handled and SuppressKeyPress and returns. The
    /// order of the checks therefore decides which meaning a key gets. For example, while a capture
    /// is pending, even F11 is only refused and never toggles the menu.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (CaptureAnimationKeyMaybe(e))
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }
        if (HandleAnimationHotkey(e.KeyCode))
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }
        // F5 toggles KOTH whether or not the menu is open. A failure is shown as a notification
        // and sent as a MODE_START_ERROR event, and the key is consumed in every case.
        if (e.KeyCode == Keys.F5)
        {
            if (onlineBlocked)
            {
                QueueNotification("~r~GarriBex:~w~ " + Tr("KOTH blocked in GTA Online.", "KOTH bloqueado no GTA Online.", "KOTH bloqueado en GTA Online.", "KOTH bloqué dans GTA Online."));
            }
            else
            {
                try
                {
                    ToggleKothMode();
                }
                catch (Exception ex)
                {
                    QueueNotification("~r~GarriBex:~w~ " + Tr("could not start KOTH: ", "não foi possível iniciar o KOTH: ", "no se pudo iniciar KOTH: ", "impossible de démarrer KOTH : ") + SafeMessage(ex.Message));
                    SendEvent("MODE_START_ERROR", SafeMessage(ex.Message));
                }
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        // Alt+F11 has to be tested before plain F11, or it would also toggle the menu.
        if (e.KeyCode == Keys.F11 && e.Alt)
        {
            // A respawn happens only when KOTH is the active mode, ramp mode is on and at least
            // one ramp prop exists. Otherwise the key is just swallowed.
            if (!onlineBlocked && activeMode == MODE_KOTH && rampModeEnabled && rampProps.Count > 0)
                RespawnStart();
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        // Opening the menu returns to the top-level list and selects the first row. The remembered
        // category index is clamped to the current mode's range: with 2 categories outside KOTH, a
        // saved index of 10 becomes 1.
        if (e.KeyCode == Keys.F11)
        {
            menuOpen = !menuOpen;
            if (menuOpen)
            {
                menuInCategory = false;
                menuCategoryIndex = Clamp(menuCategoryIndex, 0, MenuCategoryCount() - 1);
                menuIndex = 0;
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        // Wins can be changed with the menu closed, and the value is clamped to 0..winTarget. With
        // winTarget 5 and wins 5, a press keeps 5 but still marks the menu dirty, saves and
        // notifies.
        if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus)
        {
            wins = Clamp(wins + 1, 0, winTarget);
            menuDirty = true;
            RequestRuntimeSave("wins+");
            QueueNotification("~g~WINS:~w~ " + wins.ToString() + "/" + winTarget.ToString());
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus)
        {
            wins = Clamp(wins - 1, 0, winTarget);
            menuDirty = true;
            RequestRuntimeSave("wins-");
            QueueNotification("~y~WINS:~w~ " + wins.ToString() + "/" + winTarget.ToString());
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        // Every key below this point is menu navigation and is ignored while the menu is closed.
        if (!menuOpen) return;

        // At the top level the rows are categories. Inside a category they are that category's
        // items, and menuIndex indexes whichever list is shown.
        int itemCount = menuInCategory ? CategoryItemCount(menuCategoryIndex) : MenuCategoryCount();

        if (e.KeyCode == Keys.Up)
        {
            // Up wraps around. With 3 rows, index 0 gives (0 + 3 - 1) % 3 = 2. Adding itemCount
            // keeps the left operand non-negative, because C# % keeps the sign of the dividend.
            menuIndex = (menuIndex + itemCount - 1) % itemCount;
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Down)
        {
            // Down wraps from the last row to the first. With 3 rows, index 2 gives 3 % 3 = 0.
            menuIndex = (menuIndex + 1) % itemCount;
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Left && menuInCategory)
        {
            // Left and Right only change values inside a category. At the top level they fall
            // through and the key is not marked handled.
            ChangeCategoryItem(-1);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Right && menuInCategory)
        {
            ChangeCategoryItem(1);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Return)
        {
            if (menuInCategory)
            {
                // Inside a category, Enter activates the selected item.
                ActivateCategoryItem();
            }
            else
            {
                // At the top level menuIndex is a category number, so it becomes the opened
                // category and the cursor moves to that category's first item.
                menuCategoryIndex = menuIndex;
                menuIndex = 0;
                menuInCategory = true;
            }
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Escape)
        {
            // Back and Escape step out one level. Leaving a category puts the cursor back on that
            // category's row, and at the top level they close the menu.
            if (menuInCategory)
            {
                menuInCategory = false;
                menuIndex = menuCategoryIndex;
            }
            else
            {
                menuOpen = false;
            }
            e.Handled = true;
        }

        // Only handled keys are suppressed. Keys the menu ignores still reach the game while the
        // menu is open.
        if (e.Handled) e.SuppressKeyPress = true;
    }

    /// <summary>
    /// Category counts per mode: 16 in KOTH, 5 in ORBIT, 6 in SYNDICATE and 2 otherwise. The name,
    /// hint and item-count methods below are indexed against these counts.
    /// </summary>
    private int MenuCategoryCount()
    {
        if (activeMode == MODE_KOTH) return 16;
        if (activeMode == MODE_ORBIT) return 5;
        if (activeMode == MODE_SYNDICATE) return 6;
        return 2;
    }
    /// <summary>
    /// Index 0 returns the fixed label before any mode check, in every mode. Index 15 is the
    /// control category only in KOTH. Other modes take their names from AutomaticMenuCategoryName,
    /// and KOTH indexes outside 0..15 give an empty string.
    /// </summary>
    private string MenuCategoryName(int index)
    {
        if (index == 0) return "GARRIBEX · KOTH";
        if (activeMode == MODE_KOTH && index == 15) return Tr("KOTH CONTROL", "CONTROLE KOTH", "CONTROL KOTH", "CONTRÔLE KOTH");
        if (activeMode != MODE_KOTH) return AutomaticMenuCategoryName(index);
        switch (index)
        {
            case 0: return Tr("KOTH MODE", "MODO KOTH", "MODO KOTH", "MODE KOTH");
            case 1: return Tr("MAIN RAMP", "RAMPA PRINCIPAL", "RAMPA PRINCIPAL", "RAMPE PRINCIPALE");
            case 2: return Tr("START & FINISH", "INÍCIO E FINAL", "INICIO Y FINAL", "DÉPART ET ARRIVÉE");
            case 3: return Tr("OBSTACLES", "OBSTÁCULOS", "OBSTÁCULOS", "OBSTACLES");
            case 4: return "SPAWN / LIVE";
            case 5: return Tr("LIVE HUD", "HUD DA LIVE", "HUD DE LIVE", "HUD LIVE");
            // The premium tag is appended while gameplayEntitled is false.
            case 6: return gameplayEntitled ? "GAMEPLAY" : "GAMEPLAY [PREMIUM]";
            case 7: return Tr("SYSTEM", "SISTEMA", "SISTEMA", "SYSTÈME");
            case 8: return Tr("ON-SCREEN DISPLAY", "EXIBIÇÃO NA TELA", "VISUALIZACIÓN EN PANTALLA", "AFFICHAGE À L’ÉCRAN");
            case 9: return Tr("ANIMATIONS / HOTKEYS", "ANIMAÇÕES / ATALHOS", "ANIMACIONES / ATAJOS", "ANIMATIONS / RACCOURCIS");
            case 10: return Tr("MAPS / PRESETS", "MAPAS / PRESETS", "MAPAS / PRESETS", "CARTES / PRESETS");
            case 11: return Tr("NAMES / VIEWERS", "NOMES / VIEWERS", "NOMBRES / VIEWERS", "NOMS / VIEWERS");
            case 12: return Tr("LANGUAGE", "IDIOMA", "IDIOMA", "LANGUE");
            case 13: return Tr("SCORE & TARGET", "PLACAR E META", "MARCADOR Y META", "SCORE ET OBJECTIF");
            case 14: return Tr("PLAYER SKINS", "SKINS DO PLAYER", "SKINS DEL JUGADOR", "SKINS DU JOUEUR");
        }
        return "";
    }
    /// <summary>
    /// Uses the same branching as MenuCategoryName, so each category's hint lines up with its name
    /// for the same index and mode.
    /// </summary>
    private string MenuCategoryHint(int index)
    {
        if (index == 0) return Tr("Start or stop the KOTH workspace", "Inicie ou encerre o workspace KOTH", "Inicia o detén KOTH", "Démarrez ou arrêtez KOTH");
        if (activeMode == MODE_KOTH && index == 15) return Tr("Enable, start, pause and save KOTH", "Ativar, iniciar, pausar e salvar KOTH", "Activar, iniciar, pausar y guardar KOTH", "Activer, démarrer, pause et sauvegarder KOTH");
        if (activeMode != MODE_KOTH) return AutomaticMenuCategoryHint(index);
        switch (index)
        {
            case 0: return Tr("Enable, start, pause and preset", "Ativar, iniciar, pausar e preset", "Activar, iniciar, pausar y preset", "Activer, démarrer, pause et preset");
            case 1: return Tr("Geometry, containers and side walls", "Geometria, containers e laterais", "Geometría, contenedores y laterales", "Géométrie, conteneurs et côtés");
            case 2: return Tr("Start base and top platform", "Base inicial e plataforma do topo", "Base inicial y plataforma superior", "Base de départ et plateforme finale");
            case 3: return Tr("Presets and individual editing", "Presets e edição individual", "Presets y edición individual", "Presets et édition individuelle");
            case 4: return Tr("Persistent LIVE drops and spawns", "Quedas e spawns persistentes da LIVE", "Caídas y spawns persistentes de LIVE", "Drops et spawns LIVE persistants");
            case 5: return Tr("Progress, wins/losses and alerts", "Progresso, wins/loss e alertas", "Progreso, victorias/derrotas y alertas", "Progression, victoires/défaites et alertes");
            case 6: return Tr("Player assists", "Assistências do jogador", "Asistencias del jugador", "Aides au joueur");
            case 7: return Tr("Weather, diagnostics and save", "Clima, diagnóstico e salvar", "Clima, diagnóstico y guardar", "Météo, diagnostic et sauvegarde");
            case 8: return Tr("Enable, position, size and duration", "Ativar, posição, tamanho e duração", "Activar, posición, tamaño y duración", "Activer, position, taille et durée");
            case 9: return Tr("Animation presets and hotkeys", "Presets de animação e teclas rápidas", "Presets de animación y atajos", "Presets d’animation et raccourcis");
            case 10: return Tr("Up to 3 full maps saved in game", "Até 3 mapas completos salvos no jogo", "Hasta 3 mapas completos guardados", "Jusqu’à 3 cartes complètes sauvegardées");
            case 11: return Tr("Font, card, color and interaction profiles", "Fonte, card, cor e perfis por interação", "Fuente, tarjeta, color y perfiles", "Police, carte, couleur et profils");
            case 12: return Tr("Change the complete GTA interface language", "Alterar o idioma completo da interface GTA", "Cambiar el idioma completo de GTA", "Changer la langue complète de GTA");
            case 13: return Tr("Adjust, reset and define the KOTH score target", "Alterar, resetar e definir a meta do placar KOTH", "Ajustar, reiniciar y definir la meta KOTH", "Ajuster, réinitialiser et définir l’objectif KOTH");
            case 14: return Tr("Select and test custom peds registered by Studio", "Selecionar e testar custom peds registrados pelo Studio", "Seleccionar y probar custom peds registrados por Studio", "Sélectionner et tester les custom peds enregistrés par Studio");
        }
        return "";
    }
    /// <summary>
    /// Category 0 has 3 rows in every mode, KOTH category 15 has 6, and other modes delegate to
    /// AutomaticMenuCategoryItemCount. An unmatched KOTH index gives 1 row, which keeps the Up and
    /// Down modulo arithmetic defined.
    /// </summary>
    private int CategoryItemCount(int category)
    {
        if (category == 0) return 3;
        if (activeMode == MODE_KOTH && category == 15) return 6;
        if (activeMode != MODE_KOTH) return AutomaticMenuCategoryItemCount(category);
        switch (category)
        {
            case 0: return 3;
            case 1: return 12;
            case 2: return 12;
            case 3: return 16;
            case 4: return 22;
            case 5: return 8;
            case 6: return 50;
            case 7: return 7;
            case 8: return 6;
            case 9: return 7;
            case 10: return 5;
            case 11: return 15;
            case 12: return 2;
            case 13: return 8;
            case 14: return 4;
        }
        return 1;
    }

    /// <summary>
    /// Folds rampPresetIndex into 0..9, negative values included. For example, -1 % 10 is -1, plus
    /// 10 gives 9 (MARATHON), and 12 gives 2 (CLIMB). The four arrays are parallel. uiLanguage
    /// "pt", "es" or "fr" picks its own array, and any other value picks English.
    /// </summary>
    private string PresetName()
    {
        int index = rampPresetIndex % 10;
        if (index < 0) index += 10;
        string[] en = new string[] { "CLASSIC", "ZIGZAG", "CLIMB", "MOVING", "STEEP", "CHAOS", "SPRINT", "ARENA", "VERTICAL PRO", "MARATHON" };
        string[] pt = new string[] { "CLÁSSICA", "ZIGZAG", "ESCALADA", "MÓVEL", "ÍNGREME", "CAOS", "SPRINT", "ARENA", "VERTICAL PRO", "MARATONA" };
        string[] es = new string[] { "CLÁSICA", "ZIGZAG", "ESCALADA", "MÓVIL", "EMPINADA", "CAOS", "SPRINT", "ARENA", "VERTICAL PRO", "MARATÓN" };
        string[] fr = new string[] { "CLASSIQUE", "ZIGZAG", "MONTÉE", "MOBILE", "RAIDE", "CHAOS", "SPRINT", "ARÈNE", "VERTICAL PRO", "MARATHON" };
        return uiLanguage == "pt" ? pt[index] : (uiLanguage == "es" ? es[index] : (uiLanguage == "fr" ? fr[index] : en[index]));
    }

    private string ContainerName()
    {
        return ContainerDisplayName(containerModel);
    }
    /// <summary>
    /// Indexes 1 to 3 have their own labels. Any other value, 0 or out of range, is shown as clear.
    /// </summary>
    private string WeatherName()
    {
        if (menuWeatherIndex == 1) return Tr("RAIN", "CHUVA", "LLUVIA", "PLUIE");
        if (menuWeatherIndex == 2) return Tr("STORM", "TEMPESTADE", "TORMENTA", "ORAGE");
        if (menuWeatherIndex == 3) return Tr("FOG", "NEBLINA", "NIEBLA", "BROUILLARD");
        return Tr("CLEAR", "LIMPO", "DESPEJADO", "CLAIR");
    }
    /// <summary>
    /// Uses the same index mapping as WeatherName, so the label and the applied weather match.
    /// Storm is sent as THUNDER and fog as FOGGY.
    /// </summary>
    private string WeatherCode()
    {
        if (menuWeatherIndex == 1) return "RAIN";
        if (menuWeatherIndex == 2) return "THUNDER";
        if (menuWeatherIndex == 3) return "FOGGY";
        return "CLEAR";
    }
    private void ApplyMenuWeather()
    {
        Function.Call(Hash.SET_WEATHER_TYPE_NOW_PERSIST, WeatherCode());
    }
    /// <summary>
    /// A difficulty not in the list is treated as NORMAL (index 1) before stepping, so +1 from an
    /// unknown value gives HARD. For delta ±1 the list wraps: EASY with -1 gives (0 - 1 + 5) % 5 =
    /// 4, which is CHAOS. Unlike the two cyclers below, this one calls MarkMenuSettingChanged
    /// instead of only setting menuDirty.
    /// </summary>
    private void CycleDifficulty(int delta)
    {
        string[] values = new string[] { "EASY", "NORMAL", "HARD", "EXTREME", "CHAOS" };
        int index = Array.IndexOf(values, difficulty);
        if (index < 0) index = 1;
        index = (index + delta + values.Length) % values.Length;
        difficulty = values[index];
        MarkMenuSettingChanged();
    }
    /// <summary>
    /// An unrecognised direction starts from downhill (index 0). For delta ±1 the list wraps, so
    /// random with +1 gives downhill.
    /// </summary>
    private void CycleSpawnDirection(int delta)
    {
        string[] values = new string[] { "downhill", "uphill", "stationary", "random" };
        int index = Array.IndexOf(values, spawnDefaultDirection);
        if (index < 0) index = 0;
        index = (index + delta + values.Length) % values.Length;
        spawnDefaultDirection = values[index];
        menuDirty = true;
    }
    /// <summary>
    /// An unrecognised axis starts from auto. Every step also zeroes containerYawOffsetDegrees, so
    /// a yaw offset never survives an axis change.
    /// </summary>
    private void CycleContainerAxis(int delta)
    {
        string[] values = new string[] { "auto", "y", "x" };
        int index = Array.IndexOf(values, containerAxisMode);
        if (index < 0) index = 0;
        index = (index + delta + values.Length) % values.Length;
        containerAxisMode = values[index];
        containerYawOffsetDegrees = 0.0f;
        menuDirty = true;
    }
    private string BoolName(bool value)
    {
        return value ? Tr("ON", "ATIVO", "ACTIVO", "ACTIF") : Tr("OFF", "DESATIVADO", "DESACTIVADO", "INACTIF");
    }
    /// <summary>
    /// Any value other than the three checked, including downhill itself, is shown as DOWNHILL.
    /// </summary>
    private string SpawnDirectionName()
    {
        if (spawnDefaultDirection == "uphill") return Tr("UPHILL", "SUBINDO", "SUBIENDO", "MONTÉE");
        if (spawnDefaultDirection == "stationary") return Tr("STATIONARY", "PARADO", "QUIETO", "IMMOBILE");
        if (spawnDefaultDirection == "random") return Tr("RANDOM", "ALEATÓRIO", "ALEATORIO", "ALÉATOIRE");
        return Tr("DOWNHILL", "DESCENDO", "BAJANDO", "DESCENTE");
    }
    /// <summary>
    /// Any value not matched is shown as NORMAL, the same fallback CycleDifficulty uses.
    /// </summary>
    private string DifficultyName()
    {
        if (difficulty == "EASY") return Tr("EASY", "FÁCIL", "FÁCIL", "FACILE");
        if (difficulty == "HARD") return Tr("HARD", "DIFÍCIL", "DIFÍCIL", "DIFFICILE");
        if (difficulty == "EXTREME") return Tr("EXTREME", "EXTREMO", "EXTREMO", "EXTRÊME");
        if (difficulty == "CHAOS") return Tr("CHAOS", "CAOS", "CAOS", "CHAOS");
        return Tr("NORMAL", "NORMAL", "NORMAL", "NORMAL");
    }
    /// <summary>
    /// Any value other than player, fixed or random is shown as ALIGNED.
    /// </summary>
    private string SpawnOrientationName()
    {
        if (spawnOrientation == "player") return Tr("PLAYER", "PLAYER", "JUGADOR", "JOUEUR");
        if (spawnOrientation == "fixed") return Tr("FIXED", "FIXO", "FIJO", "FIXE");
        if (spawnOrientation == "random") return Tr("RANDOM", "ALEATÓRIO", "ALEATORIO", "ALÉATOIRE");
        return Tr("ALIGNED", "ALINHADO", "ALINEADO", "ALIGNÉ");
    }
    /// <summary>
    /// Returns an empty string for null. The seven known ids get fixed labels, and any other id
    /// shows the config's own Name.
    /// </summary>
    private string DisplayName(ScreenDisplayConfig d)
    {
        if (d == null) return "";
        string id = d.Id;
        if (id == "hud") return Tr("HUD / PROGRESS", "HUD / PROGRESSO", "HUD / PROGRESO", "HUD / PROGRESSION");
        if (id == "interaction") return Tr("INTERACTIONS", "INTERAÇÕES", "INTERACCIONES", "INTERACTIONS");
        if (id == "chat") return "CHAT";
        if (id == "join") return Tr("JOINED LIVE", "ENTROU NA LIVE", "ENTRÓ AL LIVE", "A REJOINT LE LIVE");
        if (id == "action") return Tr("TRIGGERED ACTIONS", "AÇÕES ATIVADAS", "ACCIONES ACTIVADAS", "ACTIONS DÉCLENCHÉES");
        if (id == "topLikes") return Tr("TOP LIKES", "TOP CURTIDAS", "TOP ME GUSTA", "TOP LIKES");
        if (id == "topGifters") return Tr("TOP GIFTS", "TOP PRESENTES", "TOP REGALOS", "TOP CADEAUX");
        return d.Name;
    }
    /// <summary>
    /// viewerLabelProfileIndex 1 selects the gift profile and 2 the like profile. Any other value,
    /// including out-of-range numbers, selects the general fields. Every getter and setter below
    /// uses this mapping.
    /// </summary>
    private string ViewerProfileName()
    {
        if (viewerLabelProfileIndex == 1) return Tr("GIFTS", "PRESENTES", "REGALOS", "CADEAUX");
        if (viewerLabelProfileIndex == 2) return Tr("LIKES", "CURTIDAS", "ME GUSTA", "LIKES");
        return Tr("GENERAL", "GERAL", "GENERAL", "GÉNÉRAL");
    }
    private bool ViewerProfileEnabledValue()
    {
        if (viewerLabelProfileIndex == 1) return giftViewerLabelEnabled;
        if (viewerLabelProfileIndex == 2) return likeViewerLabelEnabled;
        return viewerLabelEnabled;
    }
    private bool ViewerProfileShowCardValue()
    {
        if (viewerLabelProfileIndex == 1) return giftViewerLabelShowCard;
        if (viewerLabelProfileIndex == 2) return likeViewerLabelShowCard;
        return viewerLabelShowCard;
    }
    private float ViewerProfileScaleValue()
    {
        if (viewerLabelProfileIndex == 1) return giftViewerLabelScale;
        if (viewerLabelProfileIndex == 2) return likeViewerLabelScale;
        return viewerLabelScale;
    }
    private float ViewerProfileCardWidthValue()
    {
        if (viewerLabelProfileIndex == 1) return giftViewerLabelCardWidthScale;
        if (viewerLabelProfileIndex == 2) return likeViewerLabelCardWidthScale;
        return viewerLabelCardWidthScale;
    }
    private float ViewerProfileCardHeightValue()
    {
        if (viewerLabelProfileIndex == 1) return giftViewerLabelCardHeightScale;
        if (viewerLabelProfileIndex == 2) return likeViewerLabelCardHeightScale;
        return viewerLabelCardHeightScale;
    }
    private int ViewerProfileTextAlphaValue()
    {
        if (viewerLabelProfileIndex == 1) return giftViewerLabelTextAlpha;
        if (viewerLabelProfileIndex == 2) return likeViewerLabelTextAlpha;
        return viewerLabelTextAlpha;
    }
    private int ViewerProfileBgAlphaValue()
    {
        if (viewerLabelProfileIndex == 1) return giftViewerLabelBackgroundAlpha;
        if (viewerLabelProfileIndex == 2) return likeViewerLabelBackgroundAlpha;
        return viewerLabelBackgroundAlpha;
    }
    private int ViewerProfileFontValue()
    {
        if (viewerLabelProfileIndex == 1) return giftViewerLabelFont;
        if (viewerLabelProfileIndex == 2) return likeViewerLabelFont;
        return viewerLabelFont;
    }
    private string ViewerProfileEffectValue()
    {
        if (viewerLabelProfileIndex == 1) return giftViewerLabelTextEffect;
        if (viewerLabelProfileIndex == 2) return likeViewerLabelTextEffect;
        return viewerLabelTextEffect;
    }
    private string ViewerProfileColorModeValue()
    {
        if (viewerLabelProfileIndex == 1) return giftViewerLabelColorMode;
        if (viewerLabelProfileIndex == 2) return likeViewerLabelColorMode;
        return viewerLabelColorMode;
    }
    private int ViewerProfileColorRValue()
    {
        if (viewerLabelProfileIndex == 1) return giftViewerLabelColorR;
        if (viewerLabelProfileIndex == 2) return likeViewerLabelColorR;
        return viewerLabelColorR;
    }
    private int ViewerProfileColorGValue()
    {
        if (viewerLabelProfileIndex == 1) return giftViewerLabelColorG;
        if (viewerLabelProfileIndex == 2) return likeViewerLabelColorG;
        return viewerLabelColorG;
    }
    private int ViewerProfileColorBValue()
    {
        if (viewerLabelProfileIndex == 1) return giftViewerLabelColorB;
        if (viewerLabelProfileIndex == 2) return likeViewerLabelColorB;
        return viewerLabelColorB;
    }
    /// <summary>
    /// Each setter writes only the field of the selected profile and leaves the other two profiles
    /// unchanged.
    /// </summary>
    private void SetViewerProfileEnabled(bool v)
    {
        if (viewerLabelProfileIndex == 1) giftViewerLabelEnabled = v;
        else if (viewerLabelProfileIndex == 2) likeViewerLabelEnabled = v;
        else viewerLabelEnabled = v;
    }
    private void SetViewerProfileShowCard(bool v)
    {
        if (viewerLabelProfileIndex == 1) giftViewerLabelShowCard = v;
        else if (viewerLabelProfileIndex == 2) likeViewerLabelShowCard = v;
        else viewerLabelShowCard = v;
    }
    private void SetViewerProfileScale(float v)
    {
        if (viewerLabelProfileIndex == 1) giftViewerLabelScale = v;
        else if (viewerLabelProfileIndex == 2) likeViewerLabelScale = v;
        else viewerLabelScale = v;
    }
    private void SetViewerProfileCardWidth(float v)
    {
        if (viewerLabelProfileIndex == 1) giftViewerLabelCardWidthScale = v;
        else if (viewerLabelProfileIndex == 2) likeViewerLabelCardWidthScale = v;
        else viewerLabelCardWidthScale = v;
    }
    private void SetViewerProfileCardHeight(float v)
    {
        if (viewerLabelProfileIndex == 1) giftViewerLabelCardHeightScale = v;
        else if (viewerLabelProfileIndex == 2) likeViewerLabelCardHeightScale = v;
        else viewerLabelCardHeightScale = v;
    }
    private void SetViewerProfileTextAlpha(int v)
    {
        if (viewerLabelProfileIndex == 1) giftViewerLabelTextAlpha = v;
        else if (viewerLabelProfileIndex == 2) likeViewerLabelTextAlpha = v;
        else viewerLabelTextAlpha = v;
    }
    private void SetViewerProfileBgAlpha(int v)
    {
        if (viewerLabelProfileIndex == 1) giftViewerLabelBackgroundAlpha = v;
        else if (viewerLabelProfileIndex == 2) likeViewerLabelBackgroundAlpha = v;
        else viewerLabelBackgroundAlpha = v;
    }
    private void SetViewerProfileFont(int v)
    {
        if (viewerLabelProfileIndex == 1) giftViewerLabelFont = v;
        else if (viewerLabelProfileIndex == 2) likeViewerLabelFont = v;
        else viewerLabelFont = v;
    }
    /// <summary>
    /// The effect string is passed through NormalizeViewerTextEffect before it is stored, whichever
    /// profile is selected.
    /// </summary>
    private void SetViewerProfileEffect(string v)
    {
        v = NormalizeViewerTextEffect(v);
        if (viewerLabelProfileIndex == 1) giftViewerLabelTextEffect = v;
        else if (viewerLabelProfileIndex == 2) likeViewerLabelTextEffect = v;
        else viewerLabelTextEffect = v;
    }
    /// <summary>
    /// The color mode is passed through NormalizeViewerColorMode before it is stored.
    /// </summary>
    private void SetViewerProfileColorMode(string v)
    {
        v = NormalizeViewerColorMode(v);
        if (viewerLabelProfileIndex == 1) giftViewerLabelColorMode = v;
        else if (viewerLabelProfileIndex == 2) likeViewerLabelColorMode = v;
        else viewerLabelColorMode = v;
    }
    /// <summary>
    /// All three channels are written into the same profile in one call, so a profile never ends up
    /// with channels from two different colors.
    /// </summary>
    private void SetViewerProfileColor(int r, int g, int b)
    {
        if (viewerLabelProfileIndex == 1) { giftViewerLabelColorR = r; giftViewerLabelColorG = g; giftViewerLabelColorB = b; }
        else if (viewerLabelProfileIndex == 2) { likeViewerLabelColorR = r; likeViewerLabelColorG = g; likeViewerLabelColorB = b; }
        else { viewerLabelColorR = r; viewerLabelColorG = g; viewerLabelColorB = b; }
    }
    /// <summary>
    /// An unrecognised current effect counts as outline (index 1) before stepping, so +1 gives
    /// shadow. For delta ±1 the list wraps, so glow with +1 gives MODE_NONE. The chosen value is
    /// normalized again by SetViewerProfileEffect.
    /// </summary>
    private void CycleViewerProfileEffect(int delta)
    {
        string[] values = new string[] { MODE_NONE, "outline", "shadow", "glow" };
        int index = Array.IndexOf(values, ViewerProfileEffectValue());
        if (index < 0) index = 1;
        index = (index + delta + values.Length) % values.Length;
        SetViewerProfileEffect(values[index]);
    }
    /// <summary>
    /// An unrecognised color mode counts as user (index 0), so +1 gives random. For delta ±1 the
    /// list wraps, so single with +1 gives user.
    /// </summary>
    private void CycleViewerProfileColorMode(int delta)
    {
        string[] values = new string[] { "user", "random", "single" };
        int index = Array.IndexOf(values, ViewerProfileColorModeValue());
        if (index < 0) index = 0;
        index = (index + delta + values.Length) % values.Length;
        SetViewerProfileColorMode(values[index]);
    }

}
