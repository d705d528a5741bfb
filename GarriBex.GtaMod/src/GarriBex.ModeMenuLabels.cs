/*
 * Supplies the text for each row of the mode menus: AutomaticMenuItemLabel returns the translated
 * caption and AutomaticMenuItemValue the display string for the same (category c, row i) pair.
 * Both first branch on activeMode. Row i of a label array describes the value built by branch i of
 * the matching block, so the two methods must be edited together. Labels come from a freshly built
 * array of Tr calls. Values read the mode's settings fields, live entity lists, the shared spawn
 * queue and the dirty flag, and format numbers with the invariant culture. Pairs that are not
 * handled yield an empty string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Native;

public partial class GarriBex
{
    /// <summary>
    /// Returns the caption for row i of category c in the active mode. Each branch builds a whole
    /// array, so Tr runs for every entry on each call, and indexing it picks one. An i past the
    /// array's end throws IndexOutOfRangeException rather than returning "". So the caller's row
    /// count per category must match the array lengths (18, 18, 6 and 4 for Orbit; 28, 11, 15, 21
    /// and 4 for Syndicate).
    /// </summary>
    private string AutomaticMenuItemLabel(int c, int i)
    {
        // Orbit categories are 1 to 4. Any other c falls through the later mode checks to the
        // final empty string.
        if (activeMode == MODE_ORBIT)
        {
            // Fighter setup rows. Their order must match the i == 0..17 branches of the c == 1
            // Orbit block in AutomaticMenuItemValue. For example, index 3 "Spawn radius" pairs
            // with the value formatted from orbitSpawnRadius.
            if (c == 1) return new[] { Tr("Max fighters","Máx. lutadores","Máx. luchadores","Combattants max"), Tr("Health","Vida","Vida","Vie"), Tr("Armor","Colete","Armadura","Armure"), Tr("Spawn radius","Raio de spawn","Radio de spawn","Rayon spawn"), Tr("Test fighter","Testar lutador","Probar luchador","Tester combattant"), Tr("Clear arena","Limpar arena","Limpiar arena","Nettoyer arène"), Tr("Arena preset","Preset da arena","Preset arena","Preset arène"), Tr("Teleport to arena","Levar para arena","Ir a la arena","Téléporter arène"), Tr("Arena radius","Raio da arena","Radio arena","Rayon arène"), Tr("Spawn mode","Modo de spawn","Modo spawn","Mode spawn"), Tr("Spawn pattern","Formação de spawn","Patrón spawn","Formation spawn"), Tr("Squad size","Tamanho esquadrão","Tamaño escuadrón","Taille escouade"), Tr("Aggression","Agressividade","Agresividad","Agressivité"), Tr("Cover chance","Chance cobertura","Prob. cobertura","Chance couverture"), Tr("Flank chance","Chance de flanco","Prob. flanqueo","Chance flanc"), Tr("Retreat health","Vida para recuar","Vida para retirarse","Vie de repli"), Tr("Combat range","Alcance de combate","Alcance combate","Portée combat"), Tr("Allow melee","Permitir corpo a corpo","Permitir melee","Autoriser mêlée") }[i];
            // Camera, HUD and nameplate rows. The same 18 captions start Syndicate category 4, but
            // here the values come from the orbit* fields.
            if (c == 2) return new[]{Tr("Camera radius","Raio da câmera","Radio cámara","Rayon caméra"),Tr("Camera height","Altura da câmera","Altura cámara","Hauteur caméra"),Tr("Rotation speed","Velocidade de giro","Velocidad de giro","Vitesse rotation"),Tr("Camera mode","Modo da câmera","Modo cámara","Mode caméra"),Tr("Side HUD","HUD lateral","HUD lateral","HUD latéral"),Tr("HUD side","Lado do HUD","Lado HUD","Côté HUD"),Tr("HUD scale","Escala do HUD","Escala HUD","Échelle HUD"),Tr("HUD opacity","Opacidade do HUD","Opacidad HUD","Opacité HUD"),Tr("Viewer names","Nomes dos viewers","Nombres viewers","Noms viewers"),Tr("Name scale","Escala do nome","Escala nombre","Échelle nom"),Tr("Name opacity","Opacidade do nome","Opacidad nombre","Opacité nom"),Tr("Visible distance","Distância visível","Distancia visible","Distance visible"),Tr("GTA font","Fonte GTA","Fuente GTA","Police GTA"),Tr("Accent color","Cor de destaque","Color destacado","Couleur accent"),Tr("Name card","Card do nome","Tarjeta nombre","Carte nom"),Tr("Health bar","Barra de vida","Barra de vida","Barre de vie"),Tr("Weapon label","Mostrar arma","Mostrar arma","Afficher arme"),Tr("Team label","Mostrar equipe","Mostrar equipo","Afficher équipe")}[i];
            // Round-end rows. Two of them are durations that the value method shows converted from
            // milliseconds to seconds.
            if (c == 3) return new[]{Tr("Dead cleanup","Remover mortos","Eliminar muertos","Retirer morts"),Tr("Victory delay","Delay da vitória","Retraso victoria","Délai victoire"),Tr("Celebration","Comemoração","Celebración","Célébration"),Tr("Victory WAV volume","Volume WAV vitória","Volumen WAV victoria","Volume WAV victoire"),Tr("Victory WAV","Música WAV","Música WAV","Musique WAV"),Tr("Celebrate survivors","Comemorar sobreviventes","Celebrar supervivientes","Célébrer survivants")}[i];
            // Status and action rows, ending with the save and stop actions.
            if (c == 4) return new[]{Tr("Runtime status","Status runtime","Estado runtime","État runtime"),Tr("Pending spawns","Spawns pendentes","Spawns pendientes","Spawns en attente"),Tr("Save settings","Salvar configurações","Guardar configuración","Sauvegarder réglages"),Tr("Stop Orbit Clash","Parar Orbit Clash","Detener Orbit Clash","Arrêter Orbit Clash")}[i];
        }
        // Syndicate uses five categories, one more than Orbit, so its status block sits at c == 5
        // instead of 4.
        if (activeMode == MODE_SYNDICATE)
        {
            // 28 gang configuration rows. Index 7 shows the role name, while the role itself is
            // switched through rows 5 to 8 of category 2.
            if (c == 1) return new[]{Tr("Max gang members","Máx. membros","Máx. miembros","Membres max"),Tr("Health","Vida","Vida","Vie"),Tr("Armor","Colete","Armadura","Armure"),Tr("Normal speed","Velocidade normal","Velocidad normal","Vitesse normale"),Tr("Escape speed","Velocidade fuga","Velocidad fuga","Vitesse fuite"),Tr("Formation radius","Raio da formação","Radio formación","Rayon formation"),Tr("Boarding wait","Espera embarque","Espera embarque","Attente embarquement"),Tr("Player role / leader","Papel do player / líder","Rol del jugador / líder","Rôle joueur / chef"),Tr("Allies follow player","Aliados seguem player","Aliados siguen player","Alliés suivent joueur"),Tr("Allies protect player","Aliados protegem player","Aliados protegen player","Alliés protègent joueur"),Tr("Auto board player car","Embarque automático","Embarque automático","Embarquement auto"),Tr("Protection radius","Raio de proteção","Radio de protección","Rayon protection"),Tr("Member spawn mode","Spawn de membros","Spawn miembros","Spawn membres"),Tr("Group size","Tamanho do grupo","Tamaño grupo","Taille groupe"),Tr("Spawn with vehicle","Spawn com veículo","Spawn con vehículo","Spawn avec véhicule"),Tr("Patrol style","Estilo de patrulha","Estilo patrulla","Style patrouille"),Tr("Gang combat ability","Habilidade da gangue","Habilidad pandilla","Aptitude gang"),Tr("Use cover","Usar cobertura","Usar cobertura","Utiliser couverture"),Tr("Use drive-by","Usar drive-by","Usar drive-by","Utiliser drive-by"),Tr("Keep formation","Manter formação","Mantener formación","Garder formation"),Tr("Vehicle occupancy","Lotação do veículo","Ocupación vehículo","Occupation véhicule"),Tr("Regroup enabled","Reagrupamento","Reagrupación","Regroupement"),Tr("Auto-start scenario","Criar cenário ao iniciar","Crear escenario al iniciar","Créer scénario au départ"),Tr("Initial gang size","Membros iniciais/gangue","Miembros iniciales/pandilla","Membres initiaux/gang"),Tr("Gang separation","Distância entre gangues","Distancia entre pandillas","Distance entre gangs"),Tr("Firefight distance","Distância do tiroteio","Distancia de tiroteo","Distance de combat"),Tr("Stuck vehicle timeout","Tempo para carro travado","Tiempo vehículo bloqueado","Délai véhicule bloqué"),Tr("Faction map blips","Facções no mapa","Facciones en mapa","Factions sur carte")}[i];
            // Action rows. Rows 5 to 8 are the four role choices that the value method marks as
            // ACTIVE when they match syndicatePlayerRole.
            if (c == 2) return new[]{Tr("Spawn member","Spawnar membro","Crear miembro","Créer membre"),Tr("Spawn vehicle","Spawnar veículo","Crear vehículo","Créer véhicule"),Tr("Give weapons","Dar armas","Dar armas","Donner armes"),Tr("Heal gang","Curar gangue","Curar pandilla","Soigner gang"),Tr("Repair vehicles","Reparar veículos","Reparar vehículos","Réparer véhicules"),Tr("Become Gang 1 leader","Virar líder da Gangue 1","Ser líder Pandilla 1","Devenir chef Gang 1"),Tr("Become Gang 2 leader","Virar líder da Gangue 2","Ser líder Pandilla 2","Devenir chef Gang 2"),Tr("Become Police leader","Virar líder da Polícia","Ser líder Policía","Devenir chef Police"),Tr("Spectator / neutral","Espectador / neutro","Espectador / neutral","Spectateur / neutre"),Tr("Spawn Gang 1 group","Spawn grupo Gangue 1","Crear grupo Pandilla 1","Créer groupe Gang 1"),Tr("Spawn Gang 2 group","Spawn grupo Gangue 2","Crear grupo Pandilla 2","Créer groupe Gang 2")}[i];
            // Police rows. Indices 1 to 4 are actions, and the value method shows ENTER for all of
            // them.
            if (c == 3) return new[]{Tr("Max police","Máx. polícia","Máx. policía","Police max"),Tr("Spawn police","Spawnar polícia","Crear policía","Créer police"),Tr("Spawn obstacle","Spawnar obstáculo","Crear obstáculo","Créer obstacle"),Tr("Remove gang vehicle","Remover carro da gangue","Quitar coche pandilla","Retirer véhicule gang"),Tr("Clear chase/entities","Limpar perseguição/entidades","Limpiar persecución","Nettoyer poursuite"),Tr("Police spawn mode","Resposta policial","Respuesta policial","Réponse police"),Tr("Police group size","Policiais por grupo","Policías por grupo","Police par groupe"),Tr("Dispatch delay","Atraso da central","Retraso central","Délai central"),Tr("Helicopter threshold","Limiar helicóptero","Umbral helicóptero","Seuil hélicoptère"),Tr("Police ability","Treino policial","Entrenamiento policía","Aptitude police"),Tr("Police vehicles","Usar viaturas","Usar patrullas","Véhicules police"),Tr("Initial police size","Policiais iniciais","Policías iniciales","Police initiale"),Tr("Police spawn distance","Distância da polícia","Distancia policía","Distance police"),Tr("Spawn inside vehicle","Spawn dentro da viatura","Spawn dentro patrulla","Spawn dans véhicule"),Tr("Automatic siren","Sirene automática","Sirena automática","Sirène automatique")}[i];
            // Repeats the Orbit camera/HUD captions and adds three Syndicate-only rows at indices
            // 18 to 20: switch time, police inclusion and smoothness.
            if (c == 4) return new[]{Tr("Camera radius","Raio da câmera","Radio cámara","Rayon caméra"),Tr("Camera height","Altura da câmera","Altura cámara","Hauteur caméra"),Tr("Rotation speed","Velocidade de giro","Velocidad giro","Vitesse rotation"),Tr("Camera mode","Modo da câmera","Modo cámara","Mode caméra"),Tr("Side HUD","HUD lateral","HUD lateral","HUD latéral"),Tr("HUD side","Lado do HUD","Lado HUD","Côté HUD"),Tr("HUD scale","Escala do HUD","Escala HUD","Échelle HUD"),Tr("HUD opacity","Opacidade do HUD","Opacidad HUD","Opacité HUD"),Tr("Viewer names","Nomes dos viewers","Nombres viewers","Noms viewers"),Tr("Name scale","Escala do nome","Escala nombre","Échelle nom"),Tr("Name opacity","Opacidade do nome","Opacidad nombre","Opacité nom"),Tr("Visible distance","Distância visível","Distancia visible","Distance visible"),Tr("GTA font","Fonte GTA","Fuente GTA","Police GTA"),Tr("Accent color","Cor de destaque","Color destacado","Couleur accent"),Tr("Name card","Card do nome","Tarjeta nombre","Carte nom"),Tr("Health bar","Barra de vida","Barra de vida","Barre de vie"),Tr("Weapon label","Mostrar arma","Mostrar arma","Afficher arme"),Tr("Team label","Mostrar equipe","Mostrar equipo","Afficher équipe"),Tr("Camera switch time","Tempo por facção","Tiempo por facción","Temps par faction"),Tr("Include police camera","Incluir polícia na câmera","Incluir policía cámara","Inclure police caméra"),Tr("Camera smoothness","Suavidade da câmera","Suavidad cámara","Fluidité caméra")}[i];
            // Status and action rows, in the same layout as Orbit category 4.
            if (c == 5) return new[]{Tr("Runtime status","Status runtime","Estado runtime","État runtime"),Tr("Pending spawns","Spawns pendentes","Spawns pendientes","Spawns en attente"),Tr("Save settings","Salvar configurações","Guardar configuración","Sauvegarder réglages"),Tr("Stop Street Syndicate","Parar Street Syndicate","Detener Street Syndicate","Arrêter Street Syndicate")}[i];
        }
        // With no mode active, only category 1 exists. Index 0 gives the "Gameplay" caption and
        // every other index, even an out-of-range one, gives "Open modes". So this branch cannot
        // throw.
        if (activeMode == MODE_NONE && c == 1) return i == 0 ? Tr("Gameplay","Gameplay","Gameplay","Gameplay") : Tr("Open modes","Abrir modos","Abrir modos","Ouvrir modes");
        // Reached for any mode/category pair not handled above, including an activeMode value
        // other than the three tested.
        return "";
    }

    /// <summary>
    /// Returns the right-hand text for the same (c, i) pair as AutomaticMenuItemLabel. Unlike the
    /// label method, an unmatched i falls through every block to "" instead of throwing. Decimals
    /// use CultureInfo.InvariantCulture, so the separator is always a dot: a radius of 12.345 gives
    /// "12.3 m". "ENTER" marks rows that run an action instead of showing a setting.
    /// </summary>
    private string AutomaticMenuItemValue(int c, int i)
    {
        // String settings below call ToUpperInvariant directly, so those fields must be non-null
        // while this mode is active, or the call throws NullReferenceException.
        if (activeMode == MODE_ORBIT)
        {
            if (c == 1)
            {
                if (i == 0) return orbitMaxFighters.ToString();
                if (i == 1) return orbitHealth.ToString();
                if (i == 2) return orbitArmor.ToString();
                // "0.0" rounds to one decimal: 7.96 becomes "8.0 m".
                if (i == 3) return orbitSpawnRadius.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                if (i == 4) return "ENTER";
                // The Clear arena row shows how many fighters are currently tracked, dead or
                // alive, beside the action hint, for example "5 / ENTER".
                if (i == 5) return orbitFighters.Count + " / ENTER";
                if (i == 6) return orbitArenaPreset.ToUpperInvariant();
                // BoolName turns the flag into the menu's on/off wording.
                if (i == 7) return BoolName(orbitTeleportToArena);
                if (i == 8) return orbitArenaRadius.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                if (i == 9) return orbitSpawnMode.ToUpperInvariant();
                if (i == 10) return orbitSpawnPattern.ToUpperInvariant();
                if (i == 11) return orbitSquadSize.ToString();
                // Percent settings are stored as whole numbers and printed as they are, so a value
                // of 40 shows "40%".
                if (i == 12) return orbitAggression + "%";
                if (i == 13) return orbitCoverChance + "%";
                if (i == 14) return orbitFlankChance + "%";
                if (i == 15) return orbitRetreatHealthPercent + "%";
                // The "0" format drops decimals with rounding: a range of 62.5 prints as "63 m"
                // under .NET Core 3.0 and later, and may print as "62 m" on older .NET Framework.
                if (i == 16) return orbitCombatRange.ToString("0", CultureInfo.InvariantCulture) + " m";
                if (i == 17) return BoolName(orbitAllowMelee);
            }
            if (c == 2)
            {
                if (i == 0) return orbitCameraRadius.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                if (i == 1) return orbitCameraHeight.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                if (i == 2) return orbitCameraSpeed.ToString("0.0", CultureInfo.InvariantCulture);
                if (i == 3) return orbitCameraMode.ToUpperInvariant();
                if (i == 4) return BoolName(orbitShowHud);
                if (i == 5) return orbitHudSide.ToUpperInvariant();
                if (i == 6) return orbitHudScale.ToString("0.00", CultureInfo.InvariantCulture);
                // Opacity is a 0-1 fraction scaled to a percentage. 0.85 gives Math.Round(85.0) =
                // 85, shown as "85%". Math.Round uses banker's rounding at exact halves.
                if (i == 7) return Math.Round(orbitHudOpacity * 100f) + "%";
                if (i == 8) return BoolName(orbitShowNameplates);
                if (i == 9) return orbitNameplateScale.ToString("0.00", CultureInfo.InvariantCulture);
                if (i == 10) return Math.Round(orbitNameplateOpacity * 100f) + "%";
                if (i == 11) return orbitNameplateDistance.ToString("0", CultureInfo.InvariantCulture) + " m";
                if (i == 12) return orbitHudFont.ToString();
                if (i == 13) return orbitHudAccent.ToUpperInvariant();
                if (i == 14) return BoolName(orbitNameplateShowCard);
                if (i == 15) return BoolName(orbitNameplateShowHealth);
                if (i == 16) return BoolName(orbitNameplateShowWeapon);
                if (i == 17) return BoolName(orbitNameplateShowTeam);
            }
            if (c == 3)
            {
                // Stored in milliseconds and shown in seconds: 2500 ms becomes 2.5f, printed as
                // "2.5 s".
                if (i == 0) return (orbitDeadCleanupMs / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " s";
                if (i == 1) return (orbitVictoryDelayMs / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " s";
                if (i == 2) return BoolName(orbitCelebrationEnabled);
                if (i == 3) return Math.Round(orbitVictoryAudioVolume * 100f) + "%";
                // An empty or whitespace-only path shows the translated fallback text. Otherwise
                // only the file name part is shown, so "audio\\win.wav" displays as "win.wav".
                if (i == 4) return string.IsNullOrWhiteSpace(orbitVictoryAudioPath) ? Tr("GTA FALLBACK", "FALLBACK GTA", "FALLBACK GTA", "FALLBACK GTA") : Path.GetFileName(orbitVictoryAudioPath);
                if (i == 5) return "ENTER";
            }
            if (c == 4)
            {
                // CountAlive counts only the living entries of orbitFighters, while Count includes
                // every tracked fighter. With 3 living out of 5 this reads "3 alive / 5 total".
                if (i == 0) return CountAlive(orbitFighters) + " alive / " + orbitFighters.Count + " total";
                // modeSpawnQueue is the same field read by the Syndicate status block, so this
                // count is whatever the queue holds, not filtered by mode.
                if (i == 1) return modeSpawnQueue.Count.ToString();
                // menuDirty picks between the changed and saved wording. This row only reports the
                // flag and does not change it.
                if (i == 2) return menuDirty ? Tr("CHANGED", "ALTERADO", "CAMBIADO", "MODIFIÉ") : Tr("SAVED", "SALVO", "GUARDADO", "ENREGISTRÉ");
                if (i == 3) return "ENTER";
            }
        }
        // Tested after the Orbit block. That block returns from every matched row, so reaching
        // here with Orbit active only happens for an unmatched pair, which then ends at the final
        // "".
        if (activeMode == MODE_SYNDICATE)
        {
            if (c == 1)
            {
                if (i == 0) return syndicateMaxMembers.ToString();
                if (i == 1) return syndicateHealth.ToString();
                if (i == 2) return syndicateArmor.ToString();
                if (i == 3) return syndicateNormalSpeed.ToString("0.0", CultureInfo.InvariantCulture);
                if (i == 4) return syndicateEscapeSpeed.ToString("0.0", CultureInfo.InvariantCulture);
                if (i == 5) return syndicateFormationRadius.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                // Boarding wait is stored in milliseconds: 1500 ms prints as "1.5 s".
                if (i == 6) return (syndicateBoardingWaitMs / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " s";
                // The role row shows the text from SyndicatePlayerRoleName instead of a raw field.
                if (i == 7) return SyndicatePlayerRoleName();
                if (i == 8) return BoolName(syndicatePlayerAlliesFollow);
                if (i == 9) return BoolName(syndicatePlayerAlliesProtect);
                if (i == 10) return BoolName(syndicatePlayerAutoBoard);
                if (i == 11) return syndicatePlayerProtectionRadius.ToString("0", CultureInfo.InvariantCulture) + " m";
                if (i == 12) return syndicateMemberSpawnMode.ToUpperInvariant();
                if (i == 13) return syndicateMemberGroupSize.ToString();
                // Despite its wording, the vehicle spawn setting is a string option, uppercased
                // like the other mode choices.
                if (i == 14) return syndicateSpawnWithVehicle.ToUpperInvariant();
                if (i == 15) return syndicatePatrolStyle.ToUpperInvariant();
                if (i == 16) return syndicateGangCombatAbility.ToString();
                if (i == 17) return BoolName(syndicateUseCover);
                if (i == 18) return BoolName(syndicateUseDriveBy);
                if (i == 19) return BoolName(syndicateKeepFormationInCombat);
                if (i == 20) return syndicateVehicleOccupancy.ToString();
                if (i == 21) return BoolName(syndicateRegroupEnabled);
                if (i == 22) return BoolName(syndicateAutoStartForces);
                if (i == 23) return syndicateInitialGangSize.ToString();
                if (i == 24) return syndicateGangSpawnSeparation.ToString("0", CultureInfo.InvariantCulture) + " m";
                if (i == 25) return syndicateEncounterDistance.ToString("0", CultureInfo.InvariantCulture) + " m";
                // Stored in milliseconds: a timeout of 8000 ms prints as "8.0 s".
                if (i == 26) return (syndicateVehicleStuckTimeoutMs / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " s";
                if (i == 27) return BoolName(syndicateShowFactionBlips);
            }
            if (c == 2)
            {
                // Each role button shows the translated ACTIVE text only when syndicatePlayerRole
                // equals its exact lowercase key, here "gang1". Any other key, including a
                // differently cased one, leaves the row at ENTER.
                if (i == 5) return syndicatePlayerRole == "gang1" ? Tr("ACTIVE", "ATIVO", "ACTIVO", "ACTIF") : "ENTER";
                if (i == 6) return syndicatePlayerRole == "gang2" ? Tr("ACTIVE", "ATIVO", "ACTIVO", "ACTIF") : "ENTER";
                if (i == 7) return syndicatePlayerRole == "police" ? Tr("ACTIVE", "ATIVO", "ACTIVO", "ACTIF") : "ENTER";
                if (i == 8) return syndicatePlayerRole == "neutral" ? Tr("ACTIVE", "ATIVO", "ACTIVO", "ACTIF") : "ENTER";
                // Every other row of this category is a plain action, so any i, including one past
                // the label array, returns ENTER instead of "".
                return "ENTER";
            }
            if (c == 3)
            {
                if (i == 0) return syndicateMaxPolice.ToString();
                // Rows 1 to 4 are the police, obstacle, vehicle-removal and clear actions.
                if (i == 1 || i == 2 || i == 3 || i == 4) return "ENTER";
                if (i == 5) return syndicatePoliceSpawnMode.ToUpperInvariant();
                if (i == 6) return syndicatePoliceGroupSize.ToString();
                // The dispatch delay stays in raw milliseconds, for example "750 ms", unlike the
                // durations shown in seconds.
                if (i == 7) return syndicateDispatchDelayMs + " ms";
                if (i == 8) return syndicateHelicopterSupportThreshold.ToString();
                if (i == 9) return syndicatePoliceCombatAbility.ToString();
                if (i == 10) return BoolName(syndicatePoliceUseVehicles);
                if (i == 11) return syndicateInitialPoliceSize.ToString();
                if (i == 12) return syndicatePoliceSpawnDistance.ToString("0", CultureInfo.InvariantCulture) + " m";
                if (i == 13) return BoolName(syndicatePoliceAlwaysVehicle);
                if (i == 14) return BoolName(syndicatePoliceSirenEnabled);
            }
            if (c == 4)
            {
                if (i == 0) return syndicateCameraRadius.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                if (i == 1) return syndicateCameraHeight.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                if (i == 2) return syndicateCameraSpeed.ToString("0.0", CultureInfo.InvariantCulture);
                if (i == 3) return syndicateCameraMode.ToUpperInvariant();
                if (i == 4) return BoolName(syndicateShowHud);
                if (i == 5) return syndicateHudSide.ToUpperInvariant();
                if (i == 6) return syndicateHudScale.ToString("0.00", CultureInfo.InvariantCulture);
                if (i == 7) return Math.Round(syndicateHudOpacity * 100f) + "%";
                if (i == 8) return BoolName(syndicateShowNameplates);
                if (i == 9) return syndicateNameplateScale.ToString("0.00", CultureInfo.InvariantCulture);
                if (i == 10) return Math.Round(syndicateNameplateOpacity * 100f) + "%";
                if (i == 11) return syndicateNameplateDistance.ToString("0", CultureInfo.InvariantCulture) + " m";
                if (i == 12) return syndicateHudFont.ToString();
                if (i == 13) return syndicateHudAccent.ToUpperInvariant();
                if (i == 14) return BoolName(syndicateNameplateShowCard);
                if (i == 15) return BoolName(syndicateNameplateShowHealth);
                if (i == 16) return BoolName(syndicateNameplateShowWeapon);
                if (i == 17) return BoolName(syndicateNameplateShowTeam);
                // The camera switch time is also shown in raw milliseconds.
                if (i == 18) return syndicateCameraSwitchMs + " ms";
                if (i == 19) return BoolName(syndicateCameraIncludePolice);
                // Smoothness keeps two decimals, so 0.125 prints as "0.13" (banker's rounding of
                // exact halves in number formatting is framework-dependent).
                if (i == 20) return syndicateCameraSmoothness.ToString("0.00", CultureInfo.InvariantCulture);
            }
            if (c == 5)
            {
                // Combines three live counts: living gang members, vehicles accepted by
                // CountValidModeVehicles, and living police. For example 6, 2 and 4 give "6 gang ·
                // 2 cars · 4 police".
                if (i == 0) return CountAlive(syndicateMembers) + " gang · " + CountValidModeVehicles(syndicateVehicles) + " cars · " + CountAlive(syndicatePolice) + " police";
                if (i == 1) return modeSpawnQueue.Count.ToString();
                if (i == 2) return menuDirty ? Tr("CHANGED", "ALTERADO", "CAMBIADO", "MODIFIÉ") : Tr("SAVED", "SALVO", "GUARDADO", "ENREGISTRÉ");
                if (i == 3) return "ENTER";
            }
        }
        // Matches the single no-mode category in AutomaticMenuItemLabel. Row 0 is the status line
        // and the rest are actions.
        if (activeMode == MODE_NONE && c == 1)
        {
            if (i == 0) return Tr("NO ACTIVE MODE", "NENHUM MODO ATIVO", "SIN MODO ACTIVO", "AUCUN MODE ACTIF");
            // Any row other than 0 shows ENTER, in line with the label method giving "Open modes"
            // for every non-zero index.
            return "ENTER";
        }
        // Also covers rows in a handled category that no branch matches, such as Orbit c == 1 with
        // i == 18.
        return "";
    }
}
