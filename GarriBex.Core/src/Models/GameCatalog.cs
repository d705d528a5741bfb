/*
 * Holds fixed, in-code lists of catalog entries: vehicles, animals, player models, props and
 * weapons as CatalogItem values, the triggerable actions as ActionCatalogItem values, and the
 * allowed spawn-zone names. Each list is built once when the static class is first used, and the
 * same instance is returned on every later read. ActionTypes is the exception: it is recomputed
 * from Actions on each access. Nothing in the shown code changes these lists after they are built,
 * and there is no lookup logic here; every consumer works from the identifier and text values
 * stored in each row.
 */
namespace GarriBex.Core.Models;

/// <summary>
/// Static holder for the built-in catalog. Every member is a static, get-only property, so callers
/// can read these lists but cannot replace them. Human-facing text, meaning names, categories and
/// descriptions, is written in Portuguese. Identifier strings keep the game's own spelling, such as
/// lower-case vehicle names and upper-case WEAPON_ names. An edit to one kind of text must
/// therefore leave the other kind untouched.
/// </summary>
public static class GameCatalog
{
    /// <summary>
    /// Expression-bodied, so the projection runs on every read: each access walks Actions, copies
    /// each Id in list order and returns a fresh array, starting with "vehicle.spawn" and ending
    /// with "delay". Because it runs on access rather than during type initialization, it never
    /// reads Actions before that list is built, even though Actions is declared further down. Code
    /// that reads it repeatedly gets a new array each time and can keep one copy instead. The ids
    /// in Actions are distinct as written, so the result has no duplicates unless an entry reusing
    /// an id is added.
    /// </summary>
    public static IReadOnlyList<string> ActionTypes => Actions.Select(x => x.Id).ToArray();
    /// <summary>
    /// Built once at type initialization and returned as the same list on every read. Each row
    /// passes, in order, a display name, the game identifier, a free-text category, a description
    /// and a symbol. Name and identifier often differ, as in "Trashmaster" with "trash", "9F" with
    /// "ninef" or "Liberator" with "monster", so anything spawning by identifier must use the
    /// second value. Despite the property name, the list also holds boats, a jet ski and
    /// helicopters. Categories such as "Supercarro" recur in non-adjacent rows, so grouping must go
    /// by category value, not by position.
    /// </summary>
    public static IReadOnlyList<CatalogItem> Vehicles { get; } = new List<CatalogItem>
    {
        new("Panto","panto","Compacto","Pequeno e leve; ótimo para chuva de carros.","🚗"),
        new("Blista","blista","Compacto","Hatch compacto.","🚗"),
        new("Dominator","dominator","Muscle","Muscle car forte e pesado.","🏎"),
        new("Adder","adder","Supercarro","Supercarro rápido.","🏎"),
        new("Zentorno","zentorno","Supercarro","Supercarro largo e estável.","🏎"),
        new("Faggio","faggio","Moto","Scooter pequena e leve.","🛵"),
        new("Bati 801","bati","Moto","Moto esportiva.","🏍"),
        new("Sanchez","sanchez","Moto","Moto off-road.","🏍"),
        new("Bus","bus","Ônibus","Grande e ocupa bastante espaço.","🚌"),
        new("Dump","dump","Pesado","Caminhão de mineração gigantesco.","🚚"),
        new("Phantom","phantom","Caminhão","Cavalo mecânico pesado.","🚛"),
        new("Mule","mule","Caminhão","Caminhão médio de carga.","🚚"),
        new("Benson","benson","Caminhão","Caminhão de carga grande.","🚚"),
        new("Insurgent","insurgent","Pesado","Veículo grande e resistente.","🚙"),
        new("Trashmaster","trash","Pesado","Caminhão de lixo grande.","🚛"),
        new("Caddy","caddy","Especial","Carrinho pequeno e leve.","🚗"),
        new("Kuruma","kuruma","Sedan esportivo","Sedan rápido e estável.","🚗"),
        new("Sultan","sultan","Sedan esportivo","Sedan esportivo equilibrado.","🚗"),
        new("Banshee","banshee","Esportivo","Esportivo leve e ágil.","🏎"),
        new("Buffalo","buffalo","Muscle","Esportivo forte para pressão na rampa.","🏎"),
        new("Buffalo S","buffalo2","Muscle","Versão esportiva do Buffalo.","🏎"),
        new("9F","ninef","Esportivo","Coupé esportivo de alta velocidade.","🏎"),
        new("Jester","jester","Esportivo","Carro esportivo estável.","🏎"),
        new("Carbonizzare","carbonizzare","Esportivo","Conversível esportivo.","🏎"),
        new("Feltzer","feltzer2","Esportivo","Roadster rápido e controlável.","🏎"),
        new("Massacro","massacro","Esportivo","Coupé esportivo com boa aderência.","🏎"),
        new("Entity XF","entityxf","Supercarro","Supercarro clássico de GTA V.","🏎"),
        new("T20","t20","Supercarro","Supercarro moderno e veloz.","🏎"),
        new("Osiris","osiris","Supercarro","Supercarro largo e estável.","🏎"),
        new("Reaper","reaper","Supercarro","Supercarro agressivo.","🏎"),
        new("Vagner","vagner","Supercarro","Supercarro de pista.","🏎"),
        new("X80 Proto","prototipo","Supercarro","Protótipo futurista.","🏎"),
        new("Cyclone","cyclone","Supercarro","Elétrico com aceleração forte.","🏎"),
        new("Deluxo","deluxo","Especial","Carro especial estilo clássico futurista.","🚀"),
        new("Scramjet","scramjet","Especial","Veículo com salto e impulso.","🚀"),
        new("Vigilante","vigilante","Especial","Carro pesado inspirado em vigilante.","🚀"),
        new("Oppressor","oppressor","Moto especial","Moto com propulsão especial.","🏍"),
        new("Oppressor Mk II","oppressor2","Moto especial","Moto voadora compacta.","🏍"),
        new("Sandking XL","sandking","Off-road","Picape grande para a rampa.","🚙"),
        new("Liberator","monster","Monster truck","Monster truck alto e pesado.","🚚"),
        new("Packer","packer","Caminhão","Caminhão porta-veículos pesado.","🚛"),
        new("Flatbed","flatbed","Caminhão","Caminhão prancha utilitário.","🚚"),
        new("Bulldozer","bulldozer","Pesado","Máquina pesada de construção.","🚜"),
        new("Technical","technical","Especial armado","Picape armada e robusta para o Street Syndicate.","🚙"),
        new("Insurgent Pickup Custom","insurgent3","Blindado armado","Blindado com torre para combate urbano.","🛡"),
        new("Half-track","halftrack","Blindado armado","Veículo de esteiras com armamento superior.","🛡"),
        new("Khanjali","khanjali","Tanque","Tanque pesado com armamento principal.","💥"),
        new("Rhino","rhino","Tanque","Tanque militar clássico.","💥"),
        new("Riot","riot","Emergência","Caminhão blindado de choque.","🚓"),
        new("Dinghy","dinghy","Barco","Lancha inflável rápida.","🚤"),
        new("Seashark","seashark","Jet ski","Jet ski leve e rápido.","🌊"),
        new("Squalo","squalo","Barco","Lancha esportiva.","🚤"),
        new("Jetmax","jetmax","Barco","Lancha de alto desempenho.","🚤"),
        new("Marquis","marquis","Veleiro","Veleiro grande.","⛵"),
        new("Speeder","speeder","Barco","Lancha premium.","🚤"),
        new("Toro","toro","Barco","Lancha de luxo.","🚤"),
        new("Tug","tug","Barco pesado","Rebocador grande e pesado.","🚢"),
        new("Predator","predator","Barco polícia","Barco policial.","🚤"),
        new("Suntrap","suntrap","Barco","Barco recreativo compacto.","🚤"),
        new("Buzzard","buzzard","Helicóptero armado","Helicóptero leve com suporte a combate.","🚁"),
        new("Savage","savage","Helicóptero armado","Helicóptero pesado de ataque.","🚁"),
        new("Annihilator","annihilator","Helicóptero armado","Helicóptero militar para esquadrões.","🚁"),
        new("Frogger","frogger","Helicóptero","Helicóptero civil.","🚁")
    };

    /// <summary>
    /// Uses the same five-value layout as Vehicles, with identifiers carrying the a_c_ prefix. Six
    /// of these identifiers, such as "a_c_mtlion" for "Puma" and "a_c_cat_01" for "Gato", reappear
    /// in PlayerModels under a different category and description. A search by identifier across
    /// both lists therefore returns two rows, and the list a row comes from decides which text is
    /// used. Changing an identifier here does not change the matching PlayerModels row.
    /// </summary>
    public static IReadOnlyList<CatalogItem> Animals { get; } = new List<CatalogItem>
    {
        new("Puma","a_c_mtlion","Agressivo","Puma / leão-da-montanha.","🐆"),
        new("Javali","a_c_boar","Terrestre","Javali grande.","🐗"),
        new("Cervo","a_c_deer","Terrestre","Cervo.","🦌"),
        new("Vaca","a_c_cow","Grande","Vaca adulta.","🐄"),
        new("Coiote","a_c_coyote","Terrestre","Coiote.","🐺"),
        new("Galinha","a_c_hen","Pequeno","Galinha.","🐔"),
        new("Coelho","a_c_rabbit_01","Pequeno","Coelho.","🐇"),
        new("Porco","a_c_pig","Terrestre","Porco.","🐖"),
        new("Rottweiler","a_c_rottweiler","Cachorro","Rottweiler.","🐕"),
        new("Husky","a_c_husky","Cachorro","Husky.","🐕"),
        new("Gato","a_c_cat_01","Pequeno","Gato.","🐈"),
        new("Rato","a_c_rat","Pequeno","Rato.","🐀")
    };

    /// <summary>
    /// Same layout; the descriptions present these as models the player is turned into. The first
    /// six rows reuse identifiers from Animals under the category "Transformação", and the last
    /// three sit under "Personagem". As written, "player_one" is Franklin, "player_two" is Trevor
    /// and "player_zero" is Michael, so the digit in an identifier does not follow the row order.
    /// Look these rows up by identifier, never by index.
    /// </summary>
    public static IReadOnlyList<CatalogItem> PlayerModels { get; } = new List<CatalogItem>
    {
        new("Puma","a_c_mtlion","Transformação","Transforma o jogador em puma temporariamente.","🐆"),
        new("Javali","a_c_boar","Transformação","Transforma o jogador em javali.","🐗"),
        new("Cervo","a_c_deer","Transformação","Transforma o jogador em cervo.","🦌"),
        new("Coiote","a_c_coyote","Transformação","Transforma o jogador em coiote.","🐺"),
        new("Rottweiler","a_c_rottweiler","Transformação","Transforma o jogador em Rottweiler.","🐕"),
        new("Gato","a_c_cat_01","Transformação","Transforma o jogador em gato.","🐈"),
        new("Franklin","player_one","Personagem","Modelo do Franklin.","👤"),
        new("Trevor","player_two","Personagem","Modelo do Trevor.","👤"),
        new("Michael","player_zero","Personagem","Modelo do Michael.","👤")
    };

    /// <summary>
    /// Physical objects in the same layout, with identifiers in the game's prop_ naming. The
    /// container row's description says the same model is also used on the ramp, so its identifier
    /// matters outside this list. Not every symbol is an emoji: "◉" and "▥" are plain symbols.
    /// "Container grande", "Caçamba" and "Caixa" all share the box symbol, so a symbol alone cannot
    /// identify an entry.
    /// </summary>
    public static IReadOnlyList<CatalogItem> Props { get; } = new List<CatalogItem>
    {
        new("Container grande","prop_container_05a","Container","Container industrial usado também na rampa.","📦"),
        new("Barril","prop_barrel_02a","Obstáculo","Barril que pode rolar pela pista.","🛢"),
        new("Cone","prop_roadcone02a","Trânsito","Cone de trânsito.","🔺"),
        new("Barreira","prop_mp_barrier_02b","Trânsito","Barreira de proteção.","🚧"),
        new("Pneu","prop_wheel_tyre","Obstáculo","Pneu solto.","◉"),
        new("Lixeira","prop_bin_05a","Rua","Lixeira urbana.","🗑"),
        new("Caçamba","prop_skip_05a","Pesado","Caçamba metálica grande.","📦"),
        new("Bola","prop_beachball_02","Leve","Bola grande e leve.","⚽"),
        new("Caixa","prop_box_wood05a","Caixa","Caixa de madeira.","📦"),
        new("Pedra","prop_rock_4_big2","Pesado","Pedra grande.","🪨"),
        new("Cerca","prop_fnclink_03e","Barreira","Trecho de cerca metálica.","▥"),
        new("Poste","prop_streetlight_01","Rua","Poste de iluminação.","💡")
    };

    /// <summary>
    /// Same layout, but these identifiers are upper case with a WEAPON_ prefix, unlike every other
    /// list in this class. Any case-sensitive comparison must keep that exact spelling. Every row
    /// uses the category "Arma", so the category gives no finer grouping here.
    /// </summary>
    public static IReadOnlyList<CatalogItem> Weapons { get; } = new List<CatalogItem>
    {
        new("Pistola","WEAPON_PISTOL","Arma","Pistola padrão.","🔫"),
        new("SMG","WEAPON_SMG","Arma","Submetralhadora.","🔫"),
        new("Carabina","WEAPON_CARBINERIFLE","Arma","Rifle de assalto.","🔫"),
        new("Escopeta","WEAPON_PUMPSHOTGUN","Arma","Escopeta.","🔫"),
        new("RPG","WEAPON_RPG","Arma","Lança-foguetes.","🚀"),
        new("Minigun","WEAPON_MINIGUN","Arma","Metralhadora giratória pesada.","🔫"),
        new("Granada","WEAPON_GRENADE","Arma","Granada de mão.","💣"),
        new("Taco","WEAPON_BAT","Arma","Taco de beisebol.","🏏")
    };

    /// <summary>
    /// Each row passes, in order, a dotted id, a title, a group label, a symbol and a long
    /// description. Unlike the CatalogItem lists, the symbol comes fourth, so a row copied from
    /// those lists shifts its fields. The first id segment loosely names the target, but
    /// "vehicle.spawn" creates vehicles while "vehicle.player.*" acts on the player's current
    /// vehicle, and "delay" has no prefix at all. Group labels use " · " as a separator and are not
    /// contiguous: "player.respawnStart" sits after the Syndicate rows, and ramp actions appear in
    /// two places. Ids contain camelCase segments such as "vehicleHoming", which exact-case
    /// comparisons must match.
    /// </summary>
    public static IReadOnlyList<ActionCatalogItem> Actions { get; } = new List<ActionCatalogItem>
    {
        new("vehicle.spawn","Spawnar veículo","Spawn na rampa","🚗","Cria veículos à frente do progresso, alinhados à inclinação da rampa."),
        new("animal.spawn","Spawnar animal","Spawn na rampa","🐆","Cria animais sobre a superfície da rampa, com avanço e intervalo configuráveis."),
        new("prop.spawn","Spawnar objeto","Spawn na rampa","📦","Cria objetos físicos ancorados ao eixo da rampa."),
        new("npc.spawn","Spawnar NPC armado","Spawn na rampa","🧍","Cria NPC inimigo, aliado ou corredor com skin, arma, vida e comportamento configuráveis."),
        new("npc.rampRunner","NPC corredor inteligente","Spawn na rampa","🏃","Cria um NPC armado que recalcula a rota, desvia de carros, pula bloqueios e tenta concluir a pista."),
        new("projectile.rocket","Lançar foguete","Projéteis","🚀","Dispara um foguete contra o player a partir da direção selecionada."),
        new("projectile.missile","Míssil teleguiado","Projéteis","🎯","Dispara um míssil rápido a partir da frente, trás, laterais ou alto."),
        new("projectile.bomb","Bomba caindo","Projéteis","💣","Lança explosivo do alto ou da direção escolhida para o centro da rampa."),
        new("projectile.barrage","Rajada de foguetes","Projéteis","☄","Dispara uma sequência configurável com intervalo, velocidade, dispersão e direção."),
        new("projectile.vehicleHoming","Míssil contra o veículo","Projéteis","🎯","Persegue o veículo atual e respeita velocidade, raio e direção configurados."),
        new("projectile.footHoming","Foguete contra player a pé","Projéteis","🚀","Mira no personagem quando estiver a pé e permite rajadas direcionais."),
        new("ramp.spawnTemporary","Rampa temporária","Rampa","▱","Cria obstáculo/rampa temporária com posição, duração e orientação configuráveis."),
        new("ramp.obstacle.spawn","Obstáculo na pista","Rampa","🚧","Spawna qualquer prop da biblioteca à frente, acima, à esquerda ou à direita do player."),
        new("ramp.wave.pulse","Onda de containers","Rampa · Dinâmica","∿","Anima containers próximos como uma onda física com altura, velocidade e repetição configuráveis."),
        new("ramp.gap.toggle","Abrir vão temporário","Rampa · Dinâmica","⌁","Desativa uma faixa da superfície por lado, posição e duração, restaurando-a com segurança."),
        new("ramp.section.toggle","Alternar trecho da pista","Rampa · Dinâmica","▤","Oculta e restaura trechos inteiros, laterais ou centrais da pista durante a partida."),
        new("player.ragdoll","Derrubar player","Player · Desvantagem","💫","Coloca o personagem em ragdoll."),
        new("player.launch","Lançar player","Player · Desvantagem","⬆","Aplica força e lança o personagem."),
        new("player.damage","Tirar vida","Player · Desvantagem","❤","Causa dano configurável."),
        new("player.fire","Incendiar player","Player · Desvantagem","🔥","Incendeia temporariamente."),
        new("player.freeze","Congelar player","Player · Desvantagem","❄","Imobiliza temporariamente."),
        new("player.invisible","Player invisível","Player · Efeito","◌","Torna o player invisível temporariamente."),
        new("player.lowGravity","Baixa gravidade","Player · Efeito","☁","Reduz a gravidade do personagem temporariamente."),
        new("player.speed","Velocidade de corrida","Player · Vantagem","⚡","Aumenta ou reduz a velocidade de corrida."),
        new("player.superJump","Super pulo","Player · Vantagem","↑","Ativa super pulo por um período."),
        new("player.noRagdoll","Estabilidade / sem queda","Player · Vantagem","◆","Bloqueia ragdoll temporariamente; útil como boost de presente."),
        new("player.parachute","Dar paraquedas","Player · Vantagem","◢","Entrega um novo paraquedas imediatamente."),
        new("player.invincible","Invencibilidade","Player · Vantagem","🛡","Invencibilidade temporária."),
        new("player.heal","Curar player","Player · Vantagem","❤","Recupera vida."),
        new("player.armor","Dar armadura","Player · Vantagem","🛡","Adiciona armadura."),
        new("player.respawnCheckpoint","Voltar checkpoint","Player","↩","Retorna ao checkpoint atual da rampa."),
        new("player.progress.rollback","Voltar progresso (%)","Player · Desvantagem","↶","Move o player para trás na pista pela porcentagem configurada."),
        new("player.model.set","Transformar personagem","Player · Transformação","🐾","Troca temporariamente o modelo do jogador, inclusive por animal."),
        new("player.weapon.give","Dar arma","Armas","🔫","Entrega arma e munição; pode ser temporária."),
        new("player.weapon.removeAll","Remover armas","Armas","⊘","Remove todas as armas atuais."),
        new("vehicle.player.repair","Reparar veículo","Veículo do player","🔧","Repara o veículo atual."),
        new("vehicle.player.boost","Turbo","Veículo do player","⚡","Aumenta a velocidade do veículo."),
        new("vehicle.player.stop","Parar veículo","Veículo do player","■","Zera a velocidade."),
        new("vehicle.player.launch","Lançar veículo","Veículo do player","⬆","Joga o veículo para cima."),
        new("vehicle.player.push","Empurrar veículo","Veículo do player","↗","Aplica força para frente, trás ou laterais com intensidade configurável."),
        new("vehicle.player.spin","Girar veículo","Veículo do player","⟳","Aplica torque configurável sem substituir a velocidade atual."),
        new("vehicle.player.flip","Virar veículo","Veículo do player","↻","Vira ou capota o veículo na direção selecionada."),
        new("vehicle.player.grip","Definir aderência","Veículo do player","〰","Ajusta o nível de aderência e reaplica o efeito pelo tempo escolhido."),
        new("vehicle.player.explode","Explodir veículo","Veículo do player","💥","Explode o veículo atual."),
        new("vehicle.player.engineOff","Desligar motor","Veículo do player","⏻","Desliga temporariamente o motor."),
        new("vehicle.player.tiresBurst","Furar pneus","Veículo do player","◉","Fura os pneus do veículo atual."),
        new("vehicle.player.invincible","Veículo invencível","Veículo do player","🛡","Invencibilidade temporária do veículo."),
        new("vehicle.player.lowGrip","Baixa aderência","Veículo do player","〰","Reduz aderência temporariamente."),
        new("world.weather","Alterar clima","Mundo","☂","Limpo, chuva, tempestade ou neblina."),
        new("world.time","Alterar horário","Mundo","◷","Define a hora do jogo."),
        new("world.blackout","Blackout","Mundo","◐","Apaga luzes artificiais temporariamente."),
        new("world.timescale","Slow motion","Mundo","◴","Altera a escala de tempo temporariamente."),
        new("camera.shake","Tremer câmera","Câmera","🎥","Aplica tremor visual temporário."),
        new("ramp.difficulty","Dificuldade da rampa","Rampa","▲","Normal, Hard, Extreme ou Chaos."),
        new("ramp.moveBarrier","Mover barreiras","Rampa","↔","Move obstáculos laterais temporariamente."),
        new("ramp.rebuild","Recriar rampa (diagnóstico)","Rampa","🧱","Reconstrução manual de recuperação; o Ramp Builder normal atualiza automaticamente."),
        new("mode.orbit.fighter","Orbit · Spawnar lutador","Orbit Clash · Arena","⚔","Cria um NPC do viewer na arena automática. Model e arma são configuráveis."),
        new("mode.orbit.heal","Orbit · Curar lutador","Orbit Clash · Favor","❤","Cura os lutadores do viewer que ativou o presente."),
        new("mode.orbit.armor","Orbit · Dar armadura","Orbit Clash · Favor","🛡","Adiciona armadura aos lutadores do viewer."),
        new("mode.orbit.weapon","Orbit · Trocar arma","Orbit Clash · Estratégia","🔫","Entrega uma arma escolhida aos lutadores do viewer."),
        new("mode.orbit.accuracy","Orbit · Precisão","Orbit Clash · Estratégia","◎","Ajusta a precisão dos lutadores do viewer durante a rodada."),
        new("mode.syndicate.member","Syndicate · Novo membro","Street Syndicate · A favor","👥","Adiciona um NPC do viewer à gangue que caminha e dirige em grupo."),
        new("mode.syndicate.vehicle","Syndicate · Veículo","Street Syndicate · A favor","🚙","Adiciona veículos e redistribui os membros conforme os assentos disponíveis."),
        new("mode.syndicate.armedVehicle","Syndicate · Veículo armado","Street Syndicate · Combate","🛻","Spawna um veículo armado na rua para a gangue selecionada."),
        new("mode.syndicate.aircraft","Syndicate · Helicóptero / aeronave","Street Syndicate · Combate","🚁","Spawna uma aeronave compatível e direciona a tripulação para a ação."),
        new("mode.syndicate.weapon","Syndicate · Arma","Street Syndicate · A favor","🔫","Entrega uma arma aos membros da gangue."),
        new("mode.syndicate.heal","Syndicate · Curar","Street Syndicate · A favor","❤","Recupera a vida dos membros da gangue."),
        new("mode.syndicate.armor","Syndicate · Armadura","Street Syndicate · A favor","🛡","Adiciona armadura aos membros da gangue selecionada."),
        new("mode.syndicate.repair","Syndicate · Reparar carros","Street Syndicate · A favor","🔧","Repara os veículos ativos do comboio."),
        new("mode.syndicate.police","Syndicate · Polícia","Street Syndicate · Contra","🚓","Cria policiais perseguidores; a gangue passa para velocidade de fuga."),
        new("mode.syndicate.policeVehicle","Syndicate · Viatura","Street Syndicate · Polícia","🚔","Adiciona uma viatura em nó de rua próximo à perseguição."),
        new("mode.syndicate.obstacle","Syndicate · Obstáculo","Street Syndicate · Contra","🚧","Cria um obstáculo/rampa na rota do comboio."),
        new("mode.syndicate.removeVehicle","Syndicate · Remover veículo","Street Syndicate · Contra","⌫","Remove veículos do comboio com saída segura dos ocupantes."),
        new("player.respawnStart","Voltar ao 0%","Player · Controle","↩","Teleporta imediatamente para o início e zera o progresso."),
        new("game.start","Iniciar partida","Partida","▶","Inicia ou prepara a rampa."),
        new("game.reset","Resetar partida","Partida","↻","Limpa e reinicia a partida."),
        new("game.pause","Pausar partida","Partida","Ⅱ","Pausa progresso."),
        new("game.resume","Continuar partida","Partida","▶","Retoma a partida."),
        new("game.clear","Limpar entidades","Partida","⌫","Remove spawns temporários."),
        new("overlay.show","Mostrar overlay","Overlay","▣","Exibe alerta/gadget no OBS."),
        new("delay","Esperar / delay","Sequência","◷","Aguarda antes da próxima ação.")
    };

    /// <summary>
    /// Seven zone names backed by one string array, created once and exposed through the read-only
    /// list interface; every read returns that same array instance. Values are lower case and
    /// "near-player" uses a hyphen, so text matched against them must use exactly this spelling.
    /// The order is as written, beginning with "random".
    /// </summary>
    public static IReadOnlyList<string> SpawnZones { get; } = new[] { "random", "left", "center", "right", "air", "behind", "near-player" };
}
