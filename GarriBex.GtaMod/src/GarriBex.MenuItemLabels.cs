/*
 * Steps menu settings through fixed option lists and turns stored values into menu labels. Each
 * Cycle method follows the same pattern: find the current value's index, fall back to a default
 * index when it is missing, wrap the index with modulo, store the new value, and then notify the
 * rest of the script. The notice is either MarkMenuSettingChanged or ApplyMenuGeometryChange. The
 * Name methods map stored model or axis strings to display text, with some of it passed through Tr
 * as English, Portuguese, Spanish and French variants. CategoryItemLabel picks a row label from a
 * category number and an item index, chooses the language array by uiLanguage, and sends non-KOTH
 * modes to AutomaticMenuItemLabel.
 */
using System;
using GTA;

public partial class GarriBex : GTA.Script
{
    /// <summary>
    /// Rotates spawnOrientation through four fixed values; delta is the step, normally +1 or -1
    /// from menu left/right.
    /// </summary>
    private void CycleSpawnOrientation(int delta)
    {
        string[] values = new string[] { "aligned", "player", "fixed", "random" };
        // A value not in the list, including null, gives -1 here and is treated as "aligned"
        // below.
        int index = Array.IndexOf(values, spawnOrientation);
        if (index < 0)
        {
            index = 0;
        }
        // Adding values.Length keeps the left operand non-negative for any delta of -4 or more, so
        // the result stays in 0..3. Example: "aligned" (0) with delta -1 gives (0 - 1 + 4) % 4 =
        // 3, "random"; "random" with +1 gives (3 + 1 + 4) % 4 = 0.
        index = (index + delta + values.Length) % values.Length;
        spawnOrientation = values[index];
        // Only flags the setting as changed, unlike the obstacle and ramp cycles, which call
        // ApplyMenuGeometryChange.
        MarkMenuSettingChanged();
    }

    /// <summary>
    /// Cycles the selected obstacle through ObstacleModels and keeps Kind and Model consistent with
    /// the chosen entry; with no selected obstacle nothing changes.
    /// </summary>
    private void CycleObstacleKind(int delta)
    {
        RampObstacle obstacle = CurrentObstacle();
        if (obstacle == null)
        {
            return;
        }

        // Container obstacles store containerModel in Model, so they are looked up by the
        // "container" token instead; any other kind is looked up by its model name.
        string current = obstacle.Kind == "container" ? "container" : obstacle.Model;
        int index = Array.IndexOf(ObstacleModels, current);
        if (index < 0)
        {
            // An unlisted model starts from index 1, so a +1 step from an unknown model lands on
            // ObstacleModels[2] and a -1 step lands on ObstacleModels[0].
            index = 1;
        }
        index = (index + delta + ObstacleModels.Length) % ObstacleModels.Length;
        string value = ObstacleModels[index];
        // Choosing the container entry sets both fields: the "container" kind, and the model taken
        // from containerModel rather than the token itself.
        if (value == "container")
        {
            obstacle.Kind = "container";
            obstacle.Model = containerModel;
        }
        else
        {
            obstacle.Model = value;
            // The kind comes from the model name, so any "prop_mp_ramp_" model (any letter case)
            // becomes "ramp" and every other listed model becomes "prop".
            obstacle.Kind = value.StartsWith("prop_mp_ramp_", StringComparison.OrdinalIgnoreCase) ? "ramp" : "prop";
        }
        // Normalization runs after Kind and Model are both set and before the geometry change is
        // applied, so the rebuild sees the normalized obstacle.
        NormalizeObstacle(obstacle);
        ApplyMenuGeometryChange();
    }

    /// <summary>
    /// Rotates the selected obstacle's movement axis through six directions; with no selected
    /// obstacle nothing changes.
    /// </summary>
    private void CycleObstacleMoveAxis(int delta)
    {
        RampObstacle obstacle = CurrentObstacle();
        if (obstacle == null)
        {
            return;
        }

        string[] values = new string[] { "up", "down", "left", "right", "forward", "backward" };
        // A null or unlisted MoveAxis is treated as "up" (index 0) before stepping.
        int index = Array.IndexOf(values, obstacle.MoveAxis);
        if (index < 0)
        {
            index = 0;
        }
        // Wraps at both ends: "backward" (5) with +1 gives (5 + 1 + 6) % 6 = 0, "up"; "up" with -1
        // gives 5, "backward".
        index = (index + delta + values.Length) % values.Length;
        obstacle.MoveAxis = values[index];
        ApplyMenuGeometryChange();
    }

    /// <summary>
    /// Builds the menu text for a movement axis: an arrow glyph plus a localized word for the four
    /// plain directions, and two-part text without an arrow for forward and backward.
    /// </summary>
    private string ObstacleMoveAxisName(string axis)
    {
        // Null becomes "up" and the match ignores case, so "DOWN" and "down" give the same label;
        // any unmatched string falls to the default and shows as up.
        switch ((axis ?? "up").ToLowerInvariant())
        {
            case "down":
                return "↓ " + Tr("DOWN", "BAIXO", "ABAJO", "BAS");
            case "left":
                return "← " + Tr("LEFT", "ESQUERDA", "IZQUIERDA", "GAUCHE");
            case "right":
                return "→ " + Tr("RIGHT", "DIREITA", "DERECHA", "DROITE");
            case "forward":
                return Tr("FORWARD / UPHILL", "FRENTE / SUBINDO", "ADELANTE / SUBIENDO", "AVANT / MONTÉE");
            case "backward":
                return Tr("BACK / DOWNHILL", "TRÁS / DESCENDO", "ATRÁS / BAJANDO", "ARRIÈRE / DESCENTE");
            default:
                return "↑ " + Tr("UP", "CIMA", "ARRIBA", "HAUT");
        }
    }

    /// <summary>
    /// Writes the next ramp prop back through the ref parameter, so one method can cycle whichever
    /// model field the caller passes, and then rebuilds the geometry.
    /// </summary>
    private void CycleRampProp(ref string model, int delta)
    {
        string[] values = new string[] { "prop_mp_ramp_01", "prop_mp_ramp_02", "prop_mp_ramp_03", "container", "prop_ramp_01", "prop_jetski_ramp_01", "prop_skate_flatramp" };
        int index = Array.IndexOf(values, model);
        if (index < 0)
        {
            // An unlisted model counts as index 1 ("prop_mp_ramp_02"), the same entry RampPropName
            // shows for unknown models. A +1 step from an unknown model therefore goes to
            // "prop_mp_ramp_03", the item after the one displayed.
            index = 1;
        }
        // With seven entries, "prop_mp_ramp_01" stepped by -1 gives (0 - 1 + 7) % 7 = 6,
        // "prop_skate_flatramp".
        index = (index + delta + values.Length) % values.Length;
        model = values[index];
        ApplyMenuGeometryChange();
    }

    /// <summary>
    /// Matches are exact and case-sensitive. Only the industrial ramp label goes through Tr; the
    /// other names are fixed English strings.
    /// </summary>
    private string RampPropName(string model)
    {
        if (model == "prop_mp_ramp_01") return "MP RAMP 01";
        if (model == "prop_mp_ramp_02") return "MP RAMP 02";
        if (model == "prop_mp_ramp_03") return "MP RAMP 03";
        if (model == "container") return "CONTAINER";
        if (model == "prop_ramp_01") return Tr("INDUSTRIAL RAMP", "RAMPA INDUSTRIAL", "RAMPA INDUSTRIAL", "RAMPE INDUSTRIELLE");
        if (model == "prop_jetski_ramp_01") return "JETSKI RAMP";
        if (model == "prop_skate_flatramp") return "SKATE RAMP";
        // Null and unknown models show the same label as the fallback index in CycleRampProp.
        return "MP RAMP 02";
    }

    /// <summary>
    /// Rotates startSideGuardModel through six barrier, fence and cone models; an unlisted value is
    /// treated as index 0, the MP barrier, before stepping.
    /// </summary>
    private void CycleStartGuardModel(int delta)
    {
        string[] values = new string[] { "prop_mp_barrier_02b", "prop_barrier_work05", "prop_barrier_work06a", "prop_fnclink_03e", "prop_fncwood_14a", "prop_roadcone02a" };
        int index = Array.IndexOf(values, startSideGuardModel);
        if (index < 0)
        {
            index = 0;
        }
        index = (index + delta + values.Length) % values.Length;
        startSideGuardModel = values[index];
        ApplyMenuGeometryChange();
    }

    /// <summary>
    /// Gives a display name for a start-guard model; a listed model gets a fixed or localized name.
    /// </summary>
    private string StartGuardName(string model)
    {
        if (model == "prop_mp_barrier_02b") return "MP BARRIER";
        if (model == "prop_barrier_work05") return Tr("WORK BARRIER", "BARREIRA OBRA", "BARRERA DE OBRA", "BARRIÈRE DE CHANTIER");
        if (model == "prop_barrier_work06a") return Tr("HIGH BARRIER", "BARREIRA ALTA", "BARRERA ALTA", "BARRIÈRE HAUTE");
        if (model == "prop_fnclink_03e") return Tr("METAL FENCE", "CERCA METÁLICA", "VALLA METÁLICA", "CLÔTURE MÉTALLIQUE");
        if (model == "prop_fncwood_14a") return Tr("WOOD FENCE", "CERCA MADEIRA", "VALLA DE MADERA", "CLÔTURE EN BOIS");
        if (model == "prop_roadcone02a") return Tr("CONES", "CONES", "CONOS", "CÔNES");
        // An unlisted non-null model is shown as its raw model string; only null gets the generic
        // localized word.
        return model ?? Tr("BARRIER", "BARREIRA", "BARRERA", "BARRIÈRE");
    }

    /// <summary>
    /// Returns the label for row item of menu category; category 0 always goes to the mode
    /// selector, in every mode.
    /// </summary>
    private string CategoryItemLabel(int category, int item)
    {
        if (category == 0)
        {
            return ModeSelectorItemLabel(item);
        }

        // In KOTH mode, category 15 is remapped to 0 so that it uses the KOTH table below. The
        // real category 0 has already returned above, so that table is only reached this way.
        if (activeMode == MODE_KOTH && category == 15)
        {
            category = 0;
        }
        else if (activeMode != MODE_KOTH)
        {
            // Outside KOTH mode, every category except 0 is labelled by AutomaticMenuItemLabel,
            // and none of the tables below are used.
            return AutomaticMenuItemLabel(category, item);
        }

        if (category == 0)
        {
            // The four arrays of a table are parallel: index i holds the same row in English,
            // Portuguese, Spanish and French, so they must keep the same length and order.
            string[] en0 = { "KOTH enabled", "Start / restart", "Respawn 0%", "Pause / resume", "Ramp preset", "Save settings" };
            string[] pt0 = { "KOTH ativo", "Iniciar / reiniciar", "Respawn 0%", "Pausar / continuar", "Preset da rampa", "Salvar configuração" };
            string[] es0 = { "KOTH activo", "Iniciar / reiniciar", "Respawn 0%", "Pausar / continuar", "Preset de rampa", "Guardar configuración" };
            string[] fr0 = { "KOTH actif", "Démarrer / redémarrer", "Respawn 0%", "Pause / continuer", "Preset rampe", "Enregistrer réglages" };
            // "pt", "es" and "fr" select their array, and any other uiLanguage value falls back to
            // English. Here item must lie within the array's bounds, or the indexer throws
            // IndexOutOfRangeException.
            return uiLanguage == "pt" ? pt0[item] : (uiLanguage == "es" ? es0[item] : (uiLanguage == "fr" ? fr0[item] : en0[item]));
        }
        else if (category == 1)
        {
            // Twelve rows per language; the item index is the row's position in the ramp settings
            // menu.
            string[] en1 = { "Preset", "Length", "Ramp angle", "Width / columns", "Direction / heading", "Main container", "Visual pattern", "Secondary container", "Side height / rows", "Side wall angle", "Front/back fit", "Side gap" };
            string[] pt1 = { "Preset", "Comprimento", "Ângulo da subida", "Largura / colunas", "Direção / heading", "Container principal", "Padrão visual", "Container secundário", "Altura lateral / linhas", "Ângulo das laterais", "Encaixe frente/trás", "Folga lado/lado" };
            string[] es1 = { "Preset", "Longitud", "Ángulo de rampa", "Ancho / columnas", "Dirección / heading", "Contenedor principal", "Patrón visual", "Contenedor secundario", "Altura lateral / filas", "Ángulo lateral", "Ajuste delante/detrás", "Separación lateral" };
            string[] fr1 = { "Preset", "Longueur", "Angle de rampe", "Largeur / colonnes", "Direction / cap", "Conteneur principal", "Motif visuel", "Conteneur secondaire", "Hauteur latérale / rangées", "Angle latéral", "Ajustement avant/arrière", "Écart latéral" };
            return uiLanguage == "pt" ? pt1[item] : (uiLanguage == "es" ? es1[item] : (uiLanguage == "fr" ? fr1[item] : en1[item]));
        }
        else if (category == 2)
        {
            string[] en2 = { "Start base / rows", "Base angle", "Transition prop", "Side-by-side ramps", "Transition rows", "Side protection", "Protection model", "Transition angle", "Start fit", "Finish length", "Finish width", "Finish fit" };
            string[] pt2 = { "Base inicial / linhas", "Inclinação da base", "Prop da transição", "Rampas lado a lado", "Fileiras transição", "Proteção lateral", "Modelo proteção", "Ângulo da transição", "Encaixe início", "Comprimento final", "Largura final", "Encaixe final" };
            string[] es2 = { "Base inicial / filas", "Ángulo de base", "Prop de transición", "Rampas lado a lado", "Filas de transición", "Protección lateral", "Modelo de protección", "Ángulo de transición", "Ajuste inicial", "Longitud final", "Ancho final", "Ajuste final" };
            string[] fr2 = { "Base départ / rangées", "Angle de base", "Prop de transition", "Rampes côte à côte", "Rangées de transition", "Protection latérale", "Modèle de protection", "Angle de transition", "Ajustement départ", "Longueur finale", "Largeur finale", "Ajustement final" };
            return uiLanguage == "pt" ? pt2[item] : (uiLanguage == "es" ? es2[item] : (uiLanguage == "fr" ? fr2[item] : en2[item]));
        }
        else if (category == 3)
        {
            // Sixteen obstacle rows, with the selected-obstacle row before the per-obstacle fields
            // and the add/remove actions last.
            string[] en3 = { "Obstacle preset", "Selected obstacle", "Enabled", "Model", "Ramp position", "Lateral position", "Height", "Pitch", "Yaw", "Roll", "Movement", "Axis", "Distance", "Period", "Add obstacle", "Remove obstacle" };
            string[] pt3 = { "Preset obstáculos", "Obstáculo selecionado", "Ativo", "Modelo", "Posição na rampa", "Posição lateral", "Altura", "Pitch", "Yaw", "Roll", "Movimento", "Eixo", "Distância", "Período", "Adicionar obstáculo", "Remover obstáculo" };
            string[] es3 = { "Preset de obstáculos", "Obstáculo seleccionado", "Activo", "Modelo", "Posición en rampa", "Posición lateral", "Altura", "Pitch", "Yaw", "Roll", "Movimiento", "Eje", "Distancia", "Periodo", "Añadir obstáculo", "Eliminar obstáculo" };
            string[] fr3 = { "Preset obstacles", "Obstacle sélectionné", "Actif", "Modèle", "Position rampe", "Position latérale", "Hauteur", "Pitch", "Yaw", "Roll", "Mouvement", "Axe", "Distance", "Période", "Ajouter obstacle", "Supprimer obstacle" };
            return uiLanguage == "pt" ? pt3[item] : (uiLanguage == "es" ? es3[item] : (uiLanguage == "fr" ? fr3[item] : en3[item]));
        }
        else if (category == 4)
        {
            // Twenty-two spawn rows; every language array must keep this count so that any valid
            // item indexes all four.
            string[] en4 = { "Spawn ahead", "Spawn height", "Lateral spread", "Base speed", "Bursts per second", "Entities per burst", "Max creates/frame", "Direction", "Follow player side", "Speed variance", "Random lateral impulse", "Random vertical impulse", "Orientation", "Base yaw", "Base pitch", "Angle variance", "Longitudinal jitter", "Lateral jitter", "Ghost / no-collision", "Ghost alpha", "Release on ramp", "No limit / expiry" };
            string[] pt4 = { "Spawn à frente", "Altura do spawn", "Espalhamento lateral", "Velocidade base", "Rajadas por segundo", "Entidades por rajada", "Máx. criações/frame", "Direção", "Seguir player lateral", "Variação velocidade", "Impulso lateral rand.", "Impulso vertical rand.", "Orientação", "Yaw base", "Pitch base", "Variação de ângulo", "Jitter longitudinal", "Jitter lateral", "Ghost / anticolisão", "Transparência ghost", "Liberar ao subir", "Sem limite / expiração" };
            string[] es4 = { "Spawn adelante", "Altura de spawn", "Dispersión lateral", "Velocidad base", "Ráfagas por segundo", "Entidades por ráfaga", "Máx. creaciones/frame", "Dirección", "Seguir lateral del jugador", "Variación de velocidad", "Impulso lateral aleatorio", "Impulso vertical aleatorio", "Orientación", "Yaw base", "Pitch base", "Variación angular", "Jitter longitudinal", "Jitter lateral", "Ghost / sin colisión", "Alpha ghost", "Liberar en rampa", "Sin límite / caducidad" };
            string[] fr4 = { "Spawn en avant", "Hauteur spawn", "Dispersion latérale", "Vitesse de base", "Rafales par seconde", "Entités par rafale", "Créations max/frame", "Direction", "Suivre le côté joueur", "Variation de vitesse", "Impulsion latérale aléatoire", "Impulsion verticale aléatoire", "Orientation", "Yaw de base", "Pitch de base", "Variation d’angle", "Jitter longitudinal", "Jitter latéral", "Ghost / sans collision", "Alpha ghost", "Libérer sur rampe", "Sans limite / expiration" };
            return uiLanguage == "pt" ? pt4[item] : (uiLanguage == "es" ? es4[item] : (uiLanguage == "fr" ? fr4[item] : en4[item]));
        }
        else if (category == 5)
        {
            // Eight HUD and score rows for this category.
            string[] en5 = { "HUD", "Interaction alerts", "Current wins", "Current losses", "Win target", "Victory confirmation", "HUD vertical", "Alert vertical" };
            string[] pt5 = { "HUD", "Alertas de interação", "Wins atual", "Loss atual", "Meta de wins", "Confirmação da vitória", "HUD vertical", "Alerta vertical" };
            string[] es5 = { "HUD", "Alertas de interacción", "Victorias actuales", "Derrotas actuales", "Meta de victorias", "Confirmación de victoria", "HUD vertical", "Alerta vertical" };
            string[] fr5 = { "HUD", "Alertes d’interaction", "Victoires actuelles", "Défaites actuelles", "Objectif de victoires", "Confirmation de victoire", "HUD vertical", "Alerte verticale" };
            return uiLanguage == "pt" ? pt5[item] : (uiLanguage == "es" ? es5[item] : (uiLanguage == "fr" ? fr5[item] : en5[item]));
        }
        else if (category == 6)
        {
            // This category has a single Portuguese table, and uiLanguage is not consulted, so
            // every language shows these texts.
            string[] labels = {
                "Paraquedas", "God mode", "Sem ragdoll", "Super pulo", "Velocidade player", "Veículo invencível", "Auto respawn", "Altura recuperação", "Voltar 0% ao cair",
                "Modo de gameplay", "Formato do percurso", "Preset do percurso", "Veículo do player", "Entrar automaticamente", "Arma no modo a pé", "Vida do player", "Colete do player",
                "Checkpoints da pista", "Proteção lateral", "Estilo da pista de carro", "Altura das ondulações", "Distância das ondulações", "Densidade de obstáculos",
                "Skin no modo a pé", "Munição inicial", "Tint da arma", "Componentes máximos", "Detalhes da pista", "Quantidade de vãos", "Início dos vãos", "Espaço entre vãos", "Comprimento do vão",
                "Slot da pista", "Slot ativo", "Tipo do slot", "Modelo do slot", "Posição do slot", "Lateral do slot", "Altura do slot", "Inclinação do slot",
                "Intervalo do watchdog", "Budget de entidades", "Modo por fases", "Repetir fases", "Fase selecionada", "Onda dinâmica", "Altura da onda dinâmica", "Velocidade da onda", "Quantidade de ondas", "Intervalo das ondas"
            };
            // Unlike the other tables, this one checks bounds and returns an empty label for an
            // out-of-range item instead of throwing.
            return item >= 0 && item < labels.Length ? labels[item] : "";
        }
        else if (category == 7)
        {
            // Seven general rows, ending with the save action.
            string[] en7 = { "Difficulty", "Weather", "Time", "Actions per frame", "Clear attacks/spawns", "Rebuild ramp", "Save settings" };
            string[] pt7 = { "Dificuldade", "Clima", "Horário", "Ações por frame", "Limpar ataques/spawns", "Recriar rampa", "Salvar configuração" };
            string[] es7 = { "Dificultad", "Clima", "Hora", "Acciones por frame", "Limpiar ataques/spawns", "Recrear rampa", "Guardar configuración" };
            string[] fr7 = { "Difficulté", "Météo", "Heure", "Actions par frame", "Nettoyer attaques/spawns", "Reconstruire rampe", "Enregistrer réglages" };
            return uiLanguage == "pt" ? pt7[item] : (uiLanguage == "es" ? es7[item] : (uiLanguage == "fr" ? fr7[item] : en7[item]));
        }
        else if (category == 8)
        {
            // Six rows for editing one on-screen element.
            string[] en8 = { "Element", "Visible", "Position X", "Position Y", "Size", "On-screen time" };
            string[] pt8 = { "Elemento", "Visível", "Posição X", "Posição Y", "Tamanho", "Tempo na tela" };
            string[] es8 = { "Elemento", "Visible", "Posición X", "Posición Y", "Tamaño", "Tiempo en pantalla" };
            string[] fr8 = { "Élément", "Visible", "Position X", "Position Y", "Taille", "Temps à l’écran" };
            return uiLanguage == "pt" ? pt8[item] : (uiLanguage == "es" ? es8[item] : (uiLanguage == "fr" ? fr8[item] : en8[item]));
        }
        else if (category == 9)
        {
            // Seven shortcut rows; the key row tells the user that ENTER starts key capture.
            string[] en9 = { "Selected shortcut", "Enabled", "Animation", "Key (ENTER capture)", "Test animation", "Cancel animation", "Global cancel key" };
            string[] pt9 = { "Atalho selecionado", "Ativo", "Animação", "Tecla (ENTER capturar)", "Testar animação", "Cancelar animação", "Tecla global cancelar" };
            string[] es9 = { "Atajo seleccionado", "Activo", "Animación", "Tecla (ENTER capturar)", "Probar animación", "Cancelar animación", "Tecla global cancelar" };
            string[] fr9 = { "Raccourci sélectionné", "Actif", "Animation", "Touche (ENTER capturer)", "Tester animation", "Annuler animation", "Touche globale annuler" };
            return uiLanguage == "pt" ? pt9[item] : (uiLanguage == "es" ? es9[item] : (uiLanguage == "fr" ? fr9[item] : en9[item]));
        }
        else if (category == 10)
        {
            // Five rows for the map slot menu.
            string[] en10 = { "Selected slot", "Slot status", "Save map to slot", "Load map", "Delete map" };
            string[] pt10 = { "Slot selecionado", "Status do slot", "Salvar mapa neste slot", "Carregar mapa", "Excluir mapa" };
            string[] es10 = { "Slot seleccionado", "Estado del slot", "Guardar mapa en slot", "Cargar mapa", "Eliminar mapa" };
            string[] fr10 = { "Slot sélectionné", "État du slot", "Enregistrer carte dans slot", "Charger carte", "Supprimer carte" };
            return uiLanguage == "pt" ? pt10[item] : (uiLanguage == "es" ? es10[item] : (uiLanguage == "fr" ? fr10[item] : en10[item]));
        }
        else if (category == 11)
        {
            // Fifteen name-tag rows, including separate R, G and B color rows.
            string[] en11 = { "Profile", "Show name", "Background card", "Font size", "Card width", "Card height", "Text alpha", "Background alpha", "GTA font", "Text effect", "Color mode", "Color R", "Color G", "Color B", "Name distance" };
            string[] pt11 = { "Perfil", "Exibir nome", "Card de fundo", "Tamanho da fonte", "Largura do card", "Altura do card", "Transparência letra", "Transparência fundo", "Fonte GTA", "Efeito texto", "Modo de cor", "Cor R", "Cor G", "Cor B", "Distância dos nomes" };
            string[] es11 = { "Perfil", "Mostrar nombre", "Tarjeta de fondo", "Tamaño de fuente", "Ancho de tarjeta", "Alto de tarjeta", "Alpha de texto", "Alpha de fondo", "Fuente GTA", "Efecto de texto", "Modo de color", "Color R", "Color G", "Color B", "Distancia de nombres" };
            string[] fr11 = { "Profil", "Afficher nom", "Carte de fond", "Taille police", "Largeur carte", "Hauteur carte", "Alpha texte", "Alpha fond", "Police GTA", "Effet texte", "Mode couleur", "Couleur R", "Couleur G", "Couleur B", "Distance des noms" };
            return uiLanguage == "pt" ? pt11[item] : (uiLanguage == "es" ? es11[item] : (uiLanguage == "fr" ? fr11[item] : en11[item]));
        }
        else if (category == 12)
        {
            // Item 0 is the language picker, and any other item, even out of range, gets the save
            // label, so this category never throws.
            return item == 0 ? Tr("Interface language", "Idioma da interface", "Idioma de la interfaz", "Langue de l’interface") : Tr("Save language", "Salvar idioma", "Guardar idioma", "Enregistrer la langue");
        }
        else if (category == 13)
        {
            // Eight score rows: three values followed by five actions.
            string[] en13 = { "Wins", "Losses", "Target", "Add win", "Add loss", "Reset score", "Target = 10", "Reset score + target" };
            string[] pt13 = { "Vitórias", "Derrotas", "Meta", "Adicionar vitória", "Adicionar derrota", "Resetar placar", "Meta = 10", "Resetar placar + meta" };
            string[] es13 = { "Victorias", "Derrotas", "Meta", "Añadir victoria", "Añadir derrota", "Reiniciar marcador", "Meta = 10", "Reiniciar marcador + meta" };
            string[] fr13 = { "Victoires", "Défaites", "Objectif", "Ajouter victoire", "Ajouter défaite", "Réinitialiser score", "Objectif = 10", "Réinitialiser score + objectif" };
            return uiLanguage == "pt" ? pt13[item] : (uiLanguage == "es" ? es13[item] : (uiLanguage == "fr" ? fr13[item] : en13[item]));
        }
        else if (category == 14)
        {
            // The "Model name" row is left in English in every language array.
            string[] en14 = { "Selected skin", "Model name", "Apply skin", "Restore previous player" };
            string[] pt14 = { "Skin selecionada", "Model name", "Aplicar skin", "Restaurar player anterior" };
            string[] es14 = { "Skin seleccionada", "Model name", "Aplicar skin", "Restaurar jugador anterior" };
            string[] fr14 = { "Skin sélectionné", "Model name", "Appliquer skin", "Restaurer joueur précédent" };
            return uiLanguage == "pt" ? pt14[item] : (uiLanguage == "es" ? es14[item] : (uiLanguage == "fr" ? fr14[item] : en14[item]));
        }
        // Reached in KOTH mode for categories without a table, including negative ones; they get
        // an empty label.
        return "";
    }
}
