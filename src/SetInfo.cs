/*
 * Holds named collections of environments and the static catalogs of those collections. Four
 * catalogs are static lists built during type initialization. A fifth, read through
 * EnvironmentsSetsEA, is assembled lazily from entries of the ER list. The ER and EA lists are
 * also extended from PlayerPrefs the first time their property is read while a load flag is set.
 * Custom sets are written by AddNewCustomSet as a names index plus a title key and an item string
 * per set, joined with two text delimiters, and GetCustomSets parses that same format back.
 * Instances expose per-index lookups, add, remove and shuffle operations, and a switching interval
 * stored under the set's name.
 */
using System.Collections.Generic;
using UnityEngine;

public class SetInfo
{
    /// <summary>
    /// Kept as a one-element array because the string.Split overload used by GetCustomSets and
    /// GetCustomSetNames takes a string array. It separates set names in the names index, and
    /// environments inside one set's stored string.
    /// </summary>
    private static readonly string[] nextItemDelimiter = new string[] { "|nextItem|" };
    /// <summary>
    /// Separates the four fields of one stored environment (title, scene name, preset, thumbnail),
    /// in the order AddNewCustomSet writes them and GetCustomSets reads them.
    /// </summary>
    private static readonly string[] nextOptionDelimiter = new string[] { "|nextOpt|" };

    #region private static properties
    /// <summary>
    /// String form of the item delimiter, used when joining values; it always reads the same
    /// element that Split uses, so writing and parsing stay in step.
    /// </summary>
    private static string NextItemDelimiter
    {
        get
        {
            return nextItemDelimiter[0];
        }
        set
        {

        }
    }

    /// <summary>
    /// String form of the option delimiter, used by AddNewCustomSet between the fields of each
    /// saved environment.
    /// </summary>
    private static string NextOptionDelimiter
    {
        get
        {
            return nextOptionDelimiter[0];
        }
        set
        {

        }
    }
	#endregion

    #region public fields
    /// <summary>
    /// Identifier of the set: an enum name such as "Flying" for built-in sets, or the full
    /// PlayerPrefs key such as "ERPE_Morning" for custom ones. It also prefixes the
    /// switching-interval key.
    /// </summary>
    public string set;
    /// <summary>
    /// Name of another set; in the ER list the original sets chain Andromeda, Flying, Lavalamp,
    /// Lotus, Shapes, OthersOriginal and back to Andromeda, while several sets name themselves and
    /// the HRV, SCL and HRVSCL entries leave it empty.
    /// </summary>
    public string nextSet;
    public string title;
    public string description;
    /// <summary>
    /// After the second constructor this is either empty or a path; unless fullPath is passed it
    /// carries the "gui/Thumbnails/" prefix, e.g. "FlyingSet" becomes "gui/Thumbnails/FlyingSet".
    /// </summary>
    public string thumbnail;
    /// <summary>
    /// False for instances built by the four-argument constructor and true for those built by the
    /// longer one; no method here reads it.
    /// </summary>
    public bool isSet;
    #endregion

    #region private fields
    /// <summary>
    /// Current environments of this set, in play order. AddEnvironment, RemoveEnvironment,
    /// RemoveAllEnvironments and RandomizeEnvironments replace the array instead of resizing it,
    /// and AllEnvironments hands it out directly.
    /// </summary>
    private EnvironmentInfo[] envInfo;
    /// <summary>
    /// While true, the next read of EnvironmentsSetsER appends custom sets from PlayerPrefs and
    /// clears it; ReloadCustomSets sets it again.
    /// </summary>
    private static bool loadCustomSetsER = true;
    /// <summary>
    /// Built-in catalog for the ER pack. The first five entries use their own resource folders,
    /// OthersOriginal and OthersNew are built with the four-argument constructor and so are sorted
    /// by title, and the two random entries are shuffled once while this initializer runs, so their
    /// order stays fixed until RandomizeEnvironments is called. The two quick-set entries start
    /// empty.
    /// </summary>
    private static List<SetInfo> environmentsSetsER = new List<SetInfo>()
    {
        new SetInfo(Sets.Andromeda.ToString(), "Andromeda Set", Sets.Flying.ToString(), new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Andromeda_Set/Andromeda"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Andromeda_Set/Andromeda2"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Andromeda_Set/Andromeda3"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Andromeda_Set/Andromeda4"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Andromeda_Set/Andromeda5"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Andromeda_Set/Andromeda6") },
            false, "Create a large, colorful spinning spiral shape. Increase the music volume.", "AndromedaSet"),
        new SetInfo(Sets.Flying.ToString(), "Flying Set", Sets.Lavalamp.ToString(), new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Aliens"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Eagle"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Elephants"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Fish"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Flying"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Plane"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Saturn"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Witches") },
            false, "Make the characters fly across the screen. Increase the music volume.", "FlyingSet"),
        new SetInfo(Sets.Lavalamp.ToString(), "Lavalamp Set", Sets.Lotus.ToString(), new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Lavalamp_Set/Lavalamp"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Lavalamp_Set/Lavalamp2"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Lavalamp_Set/Lavalamp3"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Lavalamp_Set/Lavalamp4"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Lavalamp_Set/Lavalamp5"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Lavalamp_Set/Lavalamp6"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Lavalamp_Set/Lavalamp7") },
            false, "Make the lava lamp rise.", "LavalampSet"),
        new SetInfo(Sets.Lotus.ToString(), "Lotus Set", Sets.Shapes.ToString(), new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Lotus_Set/BuddhaHand"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Lotus_Set/CandleHand"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Lotus_Set/Cave"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Lotus_Set/Clouds"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Lotus_Set/GreenFlare"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Lotus_Set/Lotus"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Lotus_Set/PinkSun") },
            false, "Make rainbow light flow.", "LotusSet"),
        new SetInfo(Sets.Shapes.ToString(), "Shapes Set", Sets.OthersOriginal.ToString(), new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Shapes_Set/Circle"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Shapes_Set/Cross"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Shapes_Set/Double Circles"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Shapes_Set/Mandala"),
            new EnvironmentInfo("OldParticleSystem", "Cygnet/Shapes_Set/Shapes") },
            false, "Create a fast moving shape from the random dots.", "ShapesSet"),
        new SetInfo(Sets.OthersOriginal.ToString(), string.Empty, Sets.Andromeda.ToString(), new EnvironmentInfo[] {
            new EnvironmentInfo("Butterfly", "OldParticleSystem", "Cygnet/Butterfly",
                "Make the butterflies large and moving. Increase the music volume.", "Butterfly", false),
            new EnvironmentInfo("Candle Flame", "OldParticleSystem", "Cygnet/CandleFlame",
                "Create a large yellow candle flame. Increase the music volume.", "CandleFlame", false),
            new EnvironmentInfo("Cave", "OldParticleSystem", "Cygnet/Cave",
                "Make the water sparkle.", "Cave", false),
            new EnvironmentInfo("Dancer", "OldParticleSystem", "Cygnet/Dancer",
                "Make the spiral large, fast and greenish. Increase the music volume.", "Dancer", false),
            new EnvironmentInfo("Fountain", "OldParticleSystem", "Cygnet/Default",
                "Make the fountain large. Increase the music volume.", "Default", false),
            new EnvironmentInfo("Fire Rising", "OldParticleSystem", "Cygnet/FireRising",
                "Make the fire rise to the top of the screen. Increase the music volume.", "FireRising", false),
            new EnvironmentInfo("Fish", "OldParticleSystem", "Cygnet/Fish",
                "Get the fish to swim all the way to the left side of the screen before disappearing. Increase the music volume.", "Fish", false),
            new EnvironmentInfo("Flowers", "OldParticleSystem", "Cygnet/Flowers",
                "Make the flowers larger. Increase the music volume.", "Flowers", false),
            new EnvironmentInfo("Hearts", "OldParticleSystem", "Cygnet/Hearts",
                "Make hearts appear and grow large. Increase the music volume.", "Hearts", false),
            new EnvironmentInfo("Mandala", "OldParticleSystem", "Cygnet/Mandala",
                "Create a mandala shape. Increase the music volume.", "Mandala", false),
            new EnvironmentInfo("Piano", "OldParticleSystem", "Cygnet/Piano",
                "Make musical notes appear and become large. Increase the music volume.", "Piano", false),
            new EnvironmentInfo("Rings", "OldParticleSystem", "Cygnet/Rings",
                "Make the rings move quickly outwards. Increase the music volume.", "Rings", false),
            new EnvironmentInfo("Snow", "OldParticleSystem", "Cygnet/Snowfall",
                "Make snow sppear. Increase the music volume.", "Snowfall", false),
            new EnvironmentInfo("Spray Direction", "OldParticleSystem", "Cygnet/SprayDirection",
                "Make the spray shoot up and to the right. Increase the music volume.", "SprayDirection", false),
            new EnvironmentInfo("Star Mandala", "OldParticleSystem", "Cygnet/StarMandala",
                "Make a star mandala.", "StarMandala", false),
            new EnvironmentInfo("Super Hero To Saturn", "OldParticleSystem", "Cygnet/SuperHeroToSaturn",
                "Make the superhero fly to Saturn. Increase the music volume.", "SuperHeroToSaturn", false),
            new EnvironmentInfo("Waterfall", "OldParticleSystem", "Cygnet/Waterfall",
                "Make the waterfall move. Increase the music volume.", "Waterfall", false) }),
        new SetInfo(Sets.AllOriginalRandom.ToString(), "Random Set", Sets.Flying.ToString(),
            GetAllOriginalEnvironmentsInRandomOrder_ER(), false, "All environments in a random order.", "Fish"),
        new SetInfo(Sets.OthersNew.ToString(), string.Empty, Sets.OthersNew.ToString(), GetAllNewEnvironments_ER()),
        new SetInfo(Sets.AllNew.ToString(), "All", Sets.AllNew.ToString(),
            GetAllNewEnvironments_ER(), true, "All environments in the order they appear below.", "FoggySunset"),
        new SetInfo(Sets.AllNewRandom.ToString(), "Random Set", Sets.AllNewRandom.ToString(),
            GetAllNewEnvironmentsInRandomOrder_ER(), false, "All environments in a random order.", "ShootingStars"),
        new SetInfo(Sets.CustomSetNotSavedNew.ToString(), "Quick Set (Not Saved)", Sets.CustomSetNotSavedNew.ToString(),
            new EnvironmentInfo[0], false, "", "RainbowSpirals"),
        new SetInfo(Sets.CustomSetNotSavedOriginal.ToString(), "Quick Set (Not Saved)", Sets.CustomSetNotSavedOriginal.ToString(),
            new EnvironmentInfo[0], false, "", "StarMandala")
    };
    /// <summary>
    /// Built-in catalog read through EnvironmentsSetsHRV; entries use their own resource path
    /// prefix, leave nextSet empty and never receive custom sets. OthersOriginal is built with the
    /// four-argument constructor, so it is sorted by title and has no description or thumbnail.
    /// </summary>
    private static List<SetInfo> environmentsSetsHRV = new List<SetInfo>()
    {
        new SetInfo(Sets.Andromeda.ToString(), "Andromeda", string.Empty, new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Andromeda_Set/Andromeda"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Andromeda_Set/Andromeda2"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Andromeda_Set/Andromeda3"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Andromeda_Set/Andromeda4"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Andromeda_Set/Andromeda5"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Andromeda_Set/Andromeda6") },
            false, "Increate heart coherence to make a large, colorful spinning spiral shape appear and increase the music volume.", "AndromedaSet"),
        new SetInfo(Sets.Flying.ToString(), "Flying", string.Empty, new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Flying_Set/Aliens"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Flying_Set/Eagle"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Flying_Set/Elephants"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Flying_Set/Fish"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Flying_Set/Flying"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Flying_Set/Plane"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Flying_Set/Saturn"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Flying_Set/Witches") },
            false, "Increate heart coherence to make the characters flt across the screenand increase the music volume.", "FlyingSet"),
        new SetInfo(Sets.Lavalamp.ToString(), "Lavalamp", string.Empty, new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Lavalamp_Set/Lavalamp"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Lavalamp_Set/Lavalamp2"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Lavalamp_Set/Lavalamp3"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Lavalamp_Set/Lavalamp4"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Lavalamp_Set/Lavalamp5"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Lavalamp_Set/Lavalamp6"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Lavalamp_Set/Lavalamp7") },
            false, "Increase heart coherence to make the lava bubbles appear and rise up.", "LavalampSet"),
        new SetInfo(Sets.Lotus.ToString(), "Lotus", string.Empty, new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Lotus_Set/BuddhaHand"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Lotus_Set/CandleHand"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Lotus_Set/Cave"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Lotus_Set/Clouds"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Lotus_Set/GreenFlare"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Lotus_Set/Lotus"),
            new EnvironmentInfo("OldParticleSystem", "heart_coherence/Lotus_Set/PinkSun") },
            false, "Increase heart coherence to make the light flow.", "LotusSet"),
        new SetInfo(Sets.OthersOriginal.ToString(), string.Empty, string.Empty, new EnvironmentInfo[] {
            new EnvironmentInfo("Trainer", "OldParticleSystem", "heart_coherence/_Trainer",
                "The blue are red colors show your heart beating.", "Trainer", false),
            new EnvironmentInfo("Candle Holder", "OldParticleSystem", "heart_coherence/CandleHolder",
                "Increase heart coherence to make the flame and music appear.", "CandleHolder", false),
            new EnvironmentInfo("Complex Circles", "OldParticleSystem", "heart_coherence/ComplexCircles",
                "The circles grow large as your heart beats.", "ComplexCircles", false),
            new EnvironmentInfo("Complex Morphing", "OldParticleSystem", "heart_coherence/ComplexMorphing",
                "The shape moves as your heart beats.", "ComplexMorphing", false),
            new EnvironmentInfo("Complex Tornado", "OldParticleSystem", "heart_coherence/ComplexTornado",
                "The tornado pulses as your heart beats.", "ComplexTornado", false),
            new EnvironmentInfo("Fire Rising", "OldParticleSystem", "heart_coherence/FireRising",
                "Increase heart coherence to make the fire appear and rise up the screen.", "FireRising", false),
            new EnvironmentInfo("Fish", "OldParticleSystem", "heart_coherence/Fish",
                "Increase heart coherence to make fish appear and swim left and make music appear.", "Fish", false),
            new EnvironmentInfo("Flowers", "OldParticleSystem", "heart_coherence/Flowers",
                "Increase heart coherence to make the flowers grow larger and to make music appear.", "Flowers", false),
            new EnvironmentInfo("Hearts", "OldParticleSystem", "heart_coherence/Hearts",
                "Increase heart coherence to make hearts appear and grow large and to make music appear.", "Hearts", false),
            new EnvironmentInfo("Piano", "OldParticleSystem", "heart_coherence/Piano",
                "Increase heart coherence to make rainbow music notes appear.", "Piano", false),
            new EnvironmentInfo("Purple Hearts", "OldParticleSystem", "heart_coherence/PurpleHearts",
                "Increase heart coherence to make purple hearts flow and increase the music volume.", "PurpleHearts", false),
            new EnvironmentInfo("Rainbow Hills", "OldParticleSystem", "heart_coherence/RainbowHills",
                "Increase heart coherence to make large rainbow waves and make music appear.", "RainbowHills", false),
            new EnvironmentInfo("Snow Fall", "OldParticleSystem", "heart_coherence/SnowFall",
                "Increase heart coherence to melt the snow and remove the music.", "Snowfall", false),
            new EnvironmentInfo("Super Hero To Saturn", "OldParticleSystem", "heart_coherence/SuperheroToSaturn",
                "Increase heart coherence to make the superheros fly all the way to Seturn.", "SuperHeroToSaturn", false),
            new EnvironmentInfo("Warp 1", "OldParticleSystem", "heart_coherence/Warp1",
                "Increase heart coherence to make the stars appear, then flty though the stars.", "Warp1", false),
            new EnvironmentInfo("Waterfall", "OldParticleSystem", "heart_coherence/Waterfall",
                "Increase heart coherence to make the water fall and the music appear.", "Waterfall", false) })
    };
    /// <summary>
    /// Built-in catalog read through EnvironmentsSetsSCL, laid out like the HRV list but with a
    /// different resource path prefix and item list; it is never extended from PlayerPrefs.
    /// </summary>
    private static List<SetInfo> environmentsSetsSCL = new List<SetInfo>()
    {
        new SetInfo(Sets.Andromeda.ToString(), "Andromeda", string.Empty, new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Andromeda_Set/Andromeda"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Andromeda_Set/Andromeda2"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Andromeda_Set/Andromeda3"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Andromeda_Set/Andromeda4"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Andromeda_Set/Andromeda5"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Andromeda_Set/Andromeda6") },
            false, "Relax your mind, calm your body and watch a large, colorful spinning shape emerge and make music louder.", "AndromedaSet"),
        new SetInfo(Sets.Flying.ToString(), "Flying", string.Empty, new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Flying_Set/Aliens"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Flying_Set/Eagle"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Flying_Set/Elephants"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Flying_Set/Fish"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Flying_Set/Flying"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Flying_Set/Plane"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Flying_Set/Saturn"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Flying_Set/Witches") },
            false, "Relax and quiet your mind and body to stabilize you skin sweat.", "FlyingSet"),
        new SetInfo(Sets.Lavalamp.ToString(), "Lavalamp", string.Empty, new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Lavalamp_Set/Lavalamp"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Lavalamp_Set/Lavalamp2"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Lavalamp_Set/Lavalamp3"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Lavalamp_Set/Lavalamp4"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Lavalamp_Set/Lavalamp5"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Lavalamp_Set/Lavalamp6"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Lavalamp_Set/Lavalamp7") },
            false, "Relax your mind and body (reduce skin sweat) to make lava bubbles rise up and increase music.", "LavalampSet"),
        new SetInfo(Sets.Lotus.ToString(), "Lotus", string.Empty, new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Lotus_Set/BuddhaHand"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Lotus_Set/CandleHand"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Lotus_Set/Cave"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Lotus_Set/Clouds"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Lotus_Set/GreenFlare"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Lotus_Set/Lotus"),
            new EnvironmentInfo("OldParticleSystem", "sweat_relaxation/Lotus_Set/PinkSun") },
            false, "Calm your mind and body, stabilizing your sweat changes.", "LotusSet"),
        new SetInfo(Sets.OthersOriginal.ToString(), string.Empty, string.Empty, new EnvironmentInfo[] {
            new EnvironmentInfo("Trainer", "OldParticleSystem", "sweat_relaxation/_Trainer",
                "During a startle response or moment of stress or excitement your fingers become sweaty.", "Trainer", false),
            new EnvironmentInfo("Complex Blobs", "OldParticleSystem", "sweat_relaxation/ComplexBlobs",
                "During a startle response or stress your fingers become sweatier and the blob shoots down.", "ComplexBlobs", false),
            new EnvironmentInfo("Complex Horizontal", "OldParticleSystem", "sweat_relaxation/ComplexHorizontal",
                "Keep your mind clear to keep your sweat activity stable, increase the music and increase the trails and size of object.", "ComplexHorizontal", false),
            new EnvironmentInfo("Fish", "OldParticleSystem", "sweat_relaxation/Fish",
                "Relax (reduce finger sweat) to make fish appear and swim left and to make the music appear.", "Fish", false),
            new EnvironmentInfo("Midpoint", "OldParticleSystem", "sweat_relaxation/Midpoint",
                "Move this object at or above the middle of the screen by staying calm and relaxed.", "Midpoint", false),
            new EnvironmentInfo("Mountain Flare", "OldParticleSystem", "sweat_relaxation/MountainFlare",
                "Focus on the center light of the mountain and allow all other thoughts to disappear. As your attention focues let your body relaxed and very still.", "MountainFlare", false),
            new EnvironmentInfo("Night Sky", "OldParticleSystem", "sweat_relaxation/NightSky",
                "Imagine you are getting so relaxed you are falling asleep.", "NightSky", false),
            new EnvironmentInfo("Snow Fall", "OldParticleSystem", "sweat_relaxation/SnowFall",
                "Deeply relax (reduce finger sweat) to make the snow disappear.", "Snowfall", false),
            new EnvironmentInfo("Warp 5", "OldParticleSystem", "sweat_relaxation/Warp5",
                "Clear your mind.", "Warp5", false),
            new EnvironmentInfo("Wake Up", "OldParticleSystem", "sweat_relaxation/WakeUp",
                "Try to get exited and awake to make the fireworks turn yellow and shoot out.", "WakeUp", false) })
    };
    /// <summary>
    /// Built-in catalog read through EnvironmentsSetsHRVSCL; it has Andromeda, Lotus, Shapes and
    /// OthersOriginal entries only, and like the HRV and SCL lists it is never extended from
    /// PlayerPrefs.
    /// </summary>
    private static List<SetInfo> environmentsSetsHRVSCL = new List<SetInfo>()
    {
        new SetInfo(Sets.Andromeda.ToString(), "Andromeda", string.Empty, new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Andromeda_Set/Andromeda"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Andromeda_Set/Andromeda2"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Andromeda_Set/Andromeda3"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Andromeda_Set/Andromeda4"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Andromeda_Set/Andromeda5"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Andromeda_Set/Andromeda6") },
            false, "Keep sweat activity stable by maintaining a clear mind and relaxed, still body.", "AndromedaSet"),
        new SetInfo(Sets.Lotus.ToString(), "Lotus", string.Empty, new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Lotus_Set/BuddhaHand"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Lotus_Set/CandleHand"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Lotus_Set/Cave"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Lotus_Set/Clouds"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Lotus_Set/GreenFlare"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Lotus_Set/Lotus"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Lotus_Set/PinkSun") },
            false, "Keep sweat activity stable by maintaining a clear mind and relaxed, still body.", "LotusSet"),
        new SetInfo(Sets.Shapes.ToString(), "Shapes", string.Empty, new EnvironmentInfo[] {
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Shapes_Set/Circle"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Shapes_Set/Cross"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Shapes_Set/DoubleCircles"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Shapes_Set/Mandala"),
            new EnvironmentInfo("OldParticleSystem", "heart_and_sweat/Shapes_Set/Shapes") },
            false, "Keep sweat activity stable by maintaining a clear mind and relaxed, still body.", "ShapesSet"),
        new SetInfo(Sets.OthersOriginal.ToString(), string.Empty, string.Empty, new EnvironmentInfo[] {
            new EnvironmentInfo("Trainer", "OldParticleSystem", "heart_and_sweat/_Trainer",
                "Excitement or tension will change sweat activity lowering the music and moving the line to left.", "Trainer", false),
            new EnvironmentInfo("Candle Flame", "OldParticleSystem", "heart_and_sweat/CandleFlame",
                "Increase heart coherence to make the flame rise and increase the music.", "CandleFlame", false),
            new EnvironmentInfo("Centering", "OldParticleSystem", "heart_and_sweat/Centering",
                "Bring all the rings together to form a single dot and DECREASE the music volume.", "Centering", false),
            new EnvironmentInfo("Complex Rave", "OldParticleSystem", "heart_and_sweat/Complex_Rave",
                "Play and enjoy the changes.", "ComplexRave", false),
            new EnvironmentInfo("Complex Sparkles", "OldParticleSystem", "heart_and_sweat/Complex_Sparkles",
                "Play and enjoy the changes.", "ComplexSparkles", false),
            new EnvironmentInfo("Complex Stars", "OldParticleSystem", "heart_and_sweat/Complex_Stars",
                "Play and enjoy the changes.", "ComplexStars", false),
            new EnvironmentInfo("Complex Tornado", "OldParticleSystem", "heart_and_sweat/Complex_Tornado",
                "Play and enjoy the changes.", "ComplexTornado", false),
            new EnvironmentInfo("Complex Trainer", "OldParticleSystem", "heart_and_sweat/Complex_Trainer",
                "Relax and maintain constant sweat activity to mae the line long and increase the music volume.", "ComplexTrainer", false),
            new EnvironmentInfo("Dancer", "OldParticleSystem", "heart_and_sweat/Dancer",
                "Relax to make the spiraling trail large and fast. Increase the music volume.", "Dancer", false),
            new EnvironmentInfo("Dancing Stars", "OldParticleSystem", "heart_and_sweat/DancingStars",
                "Reduce sweat to make the stars appear.", "DancingStars", false),
            new EnvironmentInfo("Galaxy", "OldParticleSystem", "heart_and_sweat/Galaxy",
                "Bring the moving galaxy shape to the right side of the screen and make it large. Increase the music volume.", "Galaxy", false),
            new EnvironmentInfo("Rainbow Hourglass", "OldParticleSystem", "heart_and_sweat/RainbowHourglass",
                "Bring the triangle together to form a hourglass and make hourglass large (music doesn't change volume).", "RainbowHourglass", false),
            new EnvironmentInfo("Star Location", "OldParticleSystem", "heart_and_sweat/StarLocation",
                "Reduce sweat to move the pattern to the right and increase the music.", "StarLocation", false),
            new EnvironmentInfo("Star Wake", "OldParticleSystem", "heart_and_sweat/StarWake",
                "Make a large wake of stars that move up and down the screen. Make the music fade in and fade out.", "StarWake", false) })
    };
    /// <summary>
    /// While true, the next read of EnvironmentsSetsEA appends custom EA sets from PlayerPrefs and
    /// clears it.
    /// </summary>
    private static bool loadCustomSetsEA = true;
    /// <summary>
    /// Stays null until EnvironmentsSetsEA is first read, which then fills it from the ER list.
    /// </summary>
    private static List<SetInfo> environmentsSetsEA = null;
    #endregion

	/// <summary>
	/// Names used as set identifiers through ToString(). The numeric order is not the order of the
	/// ER list: CustomSetNotSavedOriginal is 7 here but is the last ER entry, so code should match
	/// sets by name rather than by position.
	/// </summary>
	public enum Sets
    {
        None = -1,
        Andromeda = 0,//0
        Flying,//1
        Lavalamp,//2
        Lotus,//3
        Shapes,//4
        OthersOriginal,//5
        AllOriginalRandom,//6
        CustomSetNotSavedOriginal,//7
        OthersNew,//8
        AllNew,//9
        AllNewRandom,//10
        CustomSetNotSavedNew//11
    }

    #region constructors
    /// <summary>
    /// Builds a plain grouping with no description or thumbnail and isSet false. The environments
    /// are always sorted by title in place, so the caller's array is reordered too.
    /// UseInternalEnvironments returns true for every set built this way.
    /// </summary>
    public SetInfo(string _set, string _title, string _nextSet, EnvironmentInfo[] _envInfo)
    {
        set = _set;
        nextSet = _nextSet;
        title = _title;
        envInfo = _envInfo;
        isSet = false;
        // Runs before description and thumbnail are assigned; the sort reads only the
        // environments' titles, so the order of these steps does not change the result.
        SortEnvironmentsByTitle(ref envInfo);
        description = string.Empty;
        thumbnail = string.Empty;
    }

    /// <summary>
    /// Builds a listed set with isSet true. Sorting is optional, and an empty or null thumbnail is
    /// left as is. Otherwise the thumbnail is prefixed unless fullPath is true, which GetCustomSets
    /// passes because stored thumbnails are already full paths.
    /// </summary>
    public SetInfo(string _set, string _title, string _nextSet, EnvironmentInfo[] _envInfo, bool sortEnvironments,
                   string _description = null, string _thumbnail = null, bool fullPath = false)
    {
        set = _set;
        nextSet = _nextSet;
        title = _title;
        envInfo = _envInfo;
        isSet = true;
        if (sortEnvironments) SortEnvironmentsByTitle(ref envInfo);
        description = _description;
        thumbnail = _thumbnail;
        // Example: "RainbowSpirals" with fullPath false becomes "gui/Thumbnails/RainbowSpirals";
        // with fullPath true, or when the thumbnail is empty, it is kept unchanged.
        if (!string.IsNullOrEmpty(thumbnail) && !fullPath) thumbnail = "gui/Thumbnails/" + thumbnail;
    }
    #endregion

    #region public methods
    /// <summary>
    /// Returns the display title of the environment at envIndex, falling back to its
    /// PresetShortName when the title is empty. When the array is empty or envIndex is at or past
    /// its end, it logs an error with the index and length and returns an empty string instead of
    /// throwing.
    /// </summary>
    public string GetEnvTitle(int envIndex)
    {
        // The same guard opens every GetEnv method below: a non-empty array and an index below its
        // length.
        if (envInfo.Length > 0 && envIndex < envInfo.Length)
        {
            string str = envInfo[envIndex].title;
            if (string.IsNullOrEmpty(str))
            {
                // Entries made with the two-argument EnvironmentInfo constructor are passed no
                // title in this file, so this fallback is what supplies a readable name for them.
                str = envInfo[envIndex].PresetShortName;
            }
            return str;
        }
        else
        {
            Debug.LogError("Level Index: " + envIndex + " out of range: " + envInfo.Length);
            return "";
        }
    }

    /// <summary>
    /// Returns the preset string of the environment at envIndex; when the index is at or past the
    /// end it logs an error and returns an empty string.
    /// </summary>
    public string GetEnvPreset(int envIndex)
    {
        if (envInfo.Length > 0 && envIndex < envInfo.Length)
        {
            return envInfo[envIndex].preset;
        }
        else
        {
            Debug.LogError("Level Index: " + envIndex + " out of range: " + envInfo.Length);
            return "";
        }
    }

    /// <summary>
    /// Returns the scene name of the environment at envIndex, or an empty string with an error log
    /// when the index is at or past the end.
    /// </summary>
    public string GetEnvScene(int envIndex)
    {
        if (envInfo.Length > 0 && envIndex < envInfo.Length)
        {
            return envInfo[envIndex].sceneName;
        }
        else
        {
            Debug.LogError("Level Index: " + envIndex + " out of range: " + envInfo.Length);
            return "";
        }
    }

    /// <summary>
    /// Returns the description of the environment at envIndex, or an empty string with an error log
    /// when the index is at or past the end; an entry without a description may itself yield null
    /// or empty.
    /// </summary>
    public string GetEnvDescription(int envIndex)
    {
        if (envInfo.Length > 0 && envIndex < envInfo.Length)
        {
            return envInfo[envIndex].description;
        }
        else
        {
            Debug.LogError("Level Index: " + envIndex + " out of range: " + envInfo.Length);
            return "";
        }
    }

    /// <summary>
    /// Returns the stored thumbnail of the environment at envIndex as is, with no prefix added, or
    /// an empty string with an error log when the index is at or past the end.
    /// </summary>
    public string GetEnvThumbnail(int envIndex)
    {
        if (envInfo.Length > 0 && envIndex < envInfo.Length)
        {
            return envInfo[envIndex].thumbnail;
        }
        else
        {
            Debug.LogError("Level Index: " + envIndex + " out of range: " + envInfo.Length);
            return "";
        }
    }

    /// <summary>
    /// Appends env at the end by copying into a list and building a new array. There is no sorting
    /// and no duplicate check, and an array obtained earlier from AllEnvironments keeps its old
    /// contents.
    /// </summary>
    public void AddEnvironment(EnvironmentInfo env)
    {
        List<EnvironmentInfo> tmpLst = new List<EnvironmentInfo>(envInfo);
        tmpLst.Add(env);
        envInfo = tmpLst.ToArray();
    }

    /// <summary>
    /// Removes one environment that matches env by title and scene name; other fields are not
    /// compared. A new array is built even when nothing matches.
    /// </summary>
    public void RemoveEnvironment(EnvironmentInfo env)
    {
        List<EnvironmentInfo> tmpLst = new List<EnvironmentInfo>(envInfo);
        int index = -1;
        for(int i = 0; i < tmpLst.Count; i++)
        {
            // The loop does not stop at a match, so index ends on the last match: with two equal
            // entries at 1 and 4, only the one at 4 is removed.
            if(tmpLst[i].title == env.title && tmpLst[i].sceneName == env.sceneName) index = i;
        }
        if(index >= 0) tmpLst.RemoveAt(index);
        envInfo = tmpLst.ToArray();
    }

    /// <summary>
    /// Empties the set. The old array is cleared before being replaced, so any caller still holding
    /// it, for example from AllEnvironments, sees null entries afterwards.
    /// </summary>
    public void RemoveAllEnvironments()
    {
        if(envInfo != null) System.Array.Clear(envInfo, 0, envInfo.Length);
        envInfo = new EnvironmentInfo[0];
    }

    /// <summary>
    /// Reads the per-set interval stored under set + "_SwitchingInterval", e.g.
    /// "Flying_SwitchingInterval". It returns whether the key exists and puts into result the
    /// stored value, or defaultInterval when the key is absent.
    /// </summary>
    public bool GetEnvironmentsSwitchingInterval(out float result, int defaultInterval = 5)
    {
        string key = set + "_SwitchingInterval";
        bool exist = PlayerPrefs.HasKey(key);
        // GetFloat returns the default when the key is missing, so result is always assigned; the
        // int default converts to float, e.g. 5 becomes 5.0.
        result = PlayerPrefs.GetFloat(key, defaultInterval);
        return exist;
    }

    /// <summary>
    /// Stores the interval for this set and flushes PlayerPrefs, but only when a write is needed.
    /// </summary>
    public void SetEnvironmentsSwitchingInterval(float switchingInterval)
    {
        float existingSwitchingInterval = 0;
        bool exist = GetEnvironmentsSwitchingInterval(out existingSwitchingInterval);
        // Writes when no key exists yet or the stored value differs beyond Mathf.Approximately.
        // Stored 5 and new 5 writes nothing; no key and new 5 writes 5, even though the default
        // already reads as 5, so the key then exists.
        if (!exist || !Mathf.Approximately(existingSwitchingInterval, switchingInterval))
        {
            string key = set + "_SwitchingInterval";
            PlayerPrefs.SetFloat(key, switchingInterval);
            PlayerPrefs.Save();
        }
    }
    #endregion

    #region public properties
    /// <summary>
    /// Returns the live internal array, not a copy. Element changes show up in the set, and a later
    /// Add, Remove, RemoveAll or Randomize swaps in a new array while clearing or leaving the held
    /// one.
    /// </summary>
    public EnvironmentInfo[] AllEnvironments
    {
        get
        {
            return envInfo;
        }
    }
    #endregion

    #region public methods
    /// <summary>
    /// True when the set has no thumbnail. That covers sets from the four-argument constructor and
    /// custom sets whose first stored environment had an empty thumbnail or that have no
    /// environments.
    /// </summary>
    public bool UseInternalEnvironments()
    {
        return string.IsNullOrEmpty(thumbnail) ? true : false;
    }

    /// <summary>
    /// Shuffles the set by drawing a random remaining element for each output slot until the
    /// temporary list is empty. Nothing happens when the set is empty.
    /// </summary>
    public void RandomizeEnvironments()
    {
        if (envInfo.Length > 0)
        {
            List<EnvironmentInfo> tmpLst = new List<EnvironmentInfo>();
            tmpLst.AddRange(envInfo);
            // The old array is cleared before the new one is built from the temporary list, so
            // holders of the old array see nulls, as in RemoveAllEnvironments.
            System.Array.Clear(envInfo, 0, envInfo.Length);
            envInfo = new EnvironmentInfo[tmpLst.Count];
            int j = 0;
            int index = 0;
            while (tmpLst.Count > 0)
            {
                // The integer overload of Unity's Random.Range excludes the upper bound, so index
                // is always a valid position; with 3 items left the draw is 0, 1 or 2.
                index = Random.Range(0, tmpLst.Count);
                envInfo[j] = tmpLst[index];
                tmpLst.RemoveAt(index);
                j++;
            }
            tmpLst.Clear();
        }
    }
    #endregion

    #region private methods
    //Sorting by Bubble Sort algorithm
    private void SortEnvironmentsByTitle(ref EnvironmentInfo[] _environments)
    {
        // Sorts the array in place by title with a bubble sort, which only swaps when a title
        // compares greater, so equal titles keep their order. Example: Fish, Cave, Dancer; the
        // first pass swaps twice into Cave, Dancer, Fish, and the second pass swaps nothing.
        if (_environments.Length > 0)
        {
            EnvironmentInfo tmp = null;
            for (int i = 0; i < _environments.Length - 1; i++)
            {
                for (int j = 0; j < _environments.Length - i - 1; j++)
                {
                    // string.CompareTo uses culture-sensitive comparison, and it is called on the
                    // left element's title, so every environment passed here needs a non-null
                    // title once the array has two or more items.
                    if (_environments[j].title.CompareTo(_environments[j + 1].title) > 0)
                    {
                        tmp = _environments[j];
                        _environments[j] = _environments[j + 1];
                        _environments[j + 1] = tmp;
                    }
                }
            }
        }
    }
    #endregion

    #region private methods (initialization of original environments sets)

    /// <summary>
    /// Collects custom ER sets from two subpacks, PE first and PP second. The order in which they
    /// are appended to the ER list follows that, and within a subpack it follows the saved names
    /// index.
    /// </summary>
    private static List<SetInfo> GetCustomSets_ER()
    {
        List<SetInfo> customSets = new List<SetInfo>();
        string[] customSetsNames_PE = GetCustomSetNames
            			(LevelManager.Pack.ER.ToString(), LevelManager.SubPack.PE.ToString());
        string[] customSetsNames_PP = GetCustomSetNames
            			(LevelManager.Pack.ER.ToString(), LevelManager.SubPack.PP.ToString());

        // Both calls append to the same list through ref; the list is not replaced.
        GetCustomSets(customSetsNames_PE, ref customSets);
        GetCustomSets(customSetsNames_PP, ref customSets);

        return customSets;
    }

    /// <summary>
    /// Collects custom EA sets, reading only the PP subpack's names index.
    /// </summary>
    private static List<SetInfo> GetCustomSets_EA()
    {
        List<SetInfo> customSets = new List<SetInfo>();
        string[] customSetsNames = GetCustomSetNames
            			(LevelManager.Pack.EA.ToString(), LevelManager.SubPack.PP.ToString());
        GetCustomSets(customSetsNames, ref customSets);
        return customSets;
    }

    /// <summary>
    /// Parses each named custom set from PlayerPrefs and appends a SetInfo per set to customSets.
    /// The set's title comes from name + "_Title" and its items from the name key, split on the
    /// item and option delimiters. Invalid items are skipped, but a set whose items are all invalid
    /// is still added, with no environments.
    /// </summary>
    private static void GetCustomSets(string[] customSetsNames, ref List<SetInfo> customSets)
    {
        string setName = string.Empty;
        string customSetTitle = string.Empty;
        List<EnvironmentInfo> envLst = new List<EnvironmentInfo>();
        for (int i = 0; i < customSetsNames.Length; i++)
        {
            setName = customSetsNames[i] + "_Title";
            // Both the items key and the title key must exist; a name listed in the index without
            // them, for example after a partial delete, is skipped silently.
            if (PlayerPrefs.HasKey(customSetsNames[i]) && PlayerPrefs.HasKey(setName))
            {
                customSetTitle = PlayerPrefs.GetString(setName);
                // RemoveEmptyEntries drops empty pieces, so an empty stored string yields zero
                // items, and a doubled delimiter does not produce a blank item.
                string[] environments = PlayerPrefs.GetString(customSetsNames[i]).Split(nextItemDelimiter,
                    				System.StringSplitOptions.RemoveEmptyEntries);
                foreach (string env in environments)
                {
                    // Option splitting keeps empty fields so positions stay fixed;
                    // "Fish|nextOpt|FishNew|nextOpt||nextOpt|Fish_new" gives four options with an
                    // empty preset.
                    string[] options = env.Split(nextOptionDelimiter, System.StringSplitOptions.None);
                    // Items with fewer than four fields are ignored; fields past the fourth are
                    // ignored as well.
                    if (options.Length >= 4)
                    {
                        // Fields go back into the same positions AddNewCustomSet wrote them from
                        // (title, scene name, preset, thumbnail), with an empty description and
                        // true as the final argument.
                        envLst.Add(new EnvironmentInfo(options[0], options[1], options[2], string.Empty,
                                                       options[3], true));
                    }
                }
                string thumbnail = string.Empty;
                if (envLst.Count > 0)
                {
                    // The set's thumbnail is the first valid item's thumbnail, already a full
                    // path, which is why fullPath is true below.
                    thumbnail = envLst[0].thumbnail;
                }
                // Both set and nextSet are the full key name, and environments are left in saved
                // order because sorting is off.
                customSets.Add(new SetInfo(customSetsNames[i], customSetTitle, customSetsNames[i],
                							envLst.ToArray(), false, "", thumbnail, true));
                // envLst is reused for the next name; ToArray already copied the items, so
                // clearing it here does not empty the set just added.
                envLst.Clear();
            }
        }
    }

    /// <summary>
    /// Builds the random ER set from one entry per item of the five themed sets plus most of the
    /// original extras, 47 entries in all, then shuffles them once.
    /// </summary>
    private static EnvironmentInfo[] GetAllOriginalEnvironmentsInRandomOrder_ER()
    {
        List<EnvironmentInfo> envLst = new List<EnvironmentInfo>();

        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Andromeda_Set/Andromeda"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Andromeda_Set/Andromeda2"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Andromeda_Set/Andromeda3"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Andromeda_Set/Andromeda4"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Andromeda_Set/Andromeda5"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Andromeda_Set/Andromeda6"));

        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Aliens"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Eagle"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Elephants"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Fish"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Flying"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Plane"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Saturn"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Flying_Set/Witches"));

        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Lavalamp_Set/Lavalamp"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Lavalamp_Set/Lavalamp2"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Lavalamp_Set/Lavalamp3"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Lavalamp_Set/Lavalamp4"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Lavalamp_Set/Lavalamp5"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Lavalamp_Set/Lavalamp6"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Lavalamp_Set/Lavalamp7"));

        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Lotus_Set/BuddhaHand"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Lotus_Set/CandleHand"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Lotus_Set/Cave"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Lotus_Set/Clouds"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Lotus_Set/GreenFlare"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Lotus_Set/Lotus"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Lotus_Set/PinkSun"));

        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Shapes_Set/Circle"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Shapes_Set/Cross"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Shapes_Set/Double Circles"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Shapes_Set/Mandala"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Shapes_Set/Shapes"));

        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Butterfly"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/CandleFlame"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Dancer"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Default"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/FireRising"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Flowers"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Hearts"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Mandala"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Piano"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Rings"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Snowfall"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/SprayDirection"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/StarMandala"));
        envLst.Add(new EnvironmentInfo("OldParticleSystem", "Cygnet/Waterfall"));

        // Shuffles by repeatedly drawing a random remaining element into the next slot, so each
        // entry appears exactly once.
        EnvironmentInfo[] envInfo = new EnvironmentInfo[envLst.Count];
        int j = 0;
        int index = 0;
        while (envLst.Count > 0)
        {
            // Example with three entries A, B, C: a draw of 1 places B first, leaving A, C; a draw
            // of 0 places A second; C comes last.
            index = Random.Range(0, envLst.Count);
            envInfo[j] = envLst[index];
            envLst.RemoveAt(index);
            j++;
        }
        return envInfo;
    }

    /// <summary>
    /// Shuffles a freshly built copy of the new environments, so the random set never shares an
    /// array or EnvironmentInfo objects with the sorted OthersNew or AllNew sets.
    /// </summary>
    private static EnvironmentInfo[] GetAllNewEnvironmentsInRandomOrder_ER()
    {
        List<EnvironmentInfo> envLst = new List<EnvironmentInfo>();

        // GetAllNewEnvironments_ER creates new objects on every call, which keeps this list
        // independent of the other sets.
        envLst.AddRange(GetAllNewEnvironments_ER());

        EnvironmentInfo[] envInfo = new EnvironmentInfo[envLst.Count];
        int j = 0;
        int index = 0;
        while (envLst.Count > 0)
        {
            index = Random.Range(0, envLst.Count);
            envInfo[j] = envLst[index];
            envLst.RemoveAt(index);
            j++;
        }
        return envInfo;
    }

    /// <summary>
    /// Returns the full catalog of new environments with title, scene name, empty preset,
    /// description and thumbnail name. A new array and new objects are created on each call, so the
    /// three ER sets built from it can be sorted or shuffled without affecting each other.
    /// </summary>
    private static EnvironmentInfo[] GetAllNewEnvironments_ER()
    {
        EnvironmentInfo[] envInfo = {
			new EnvironmentInfo("Awaiting", "Awaiting", "", "Mood: Beautiful fantasy nature."+
				"\n\nSpeed Suggestion: Standard speed for a relaxing experience. "+
				"Relaxing and pleasant at any speed.", 
				"Awaiting", false),
			new EnvironmentInfo("Matrix Landing", "BlueRunway", "",
			 	"Mood: Pulsing space lights rotating with upbeat music."+
				"\n\nSpeed Suggestion: 2x or 5x speed work well. Standard speed changes very slowly.", 
				"BlueRunway", false),
			new EnvironmentInfo("Bubbles", "Bubbles", "",
				"Mood: Ocean bubbles in a wavy rainbow world. Playful, unusual, brightens over time."+
				"\n\nSpeed Suggestion: Any speed. Faster progress speeds make the environment turn more quickly from dark to light.", 
				"Bubbles", false),
			new EnvironmentInfo("Colorful Circles", "ColorfulCircles", "",
				"Mood: Slowly building glowing light spirals over a color cycling background."+
				"\n\nSpeed Suggestion: Any speed. For shorter sessions choose a faster speed.", 
				"ColorfulCircles", false),
			new EnvironmentInfo("Data Vortex", "Data Vortex", "",
				"Mood: Expansive patterns emerging from chaos."+
				"\n\nSpeed Suggestion: Any speed. Faster speeds result in much faster movement and progress of all elements in the environment."+
				"\n\nUsing this as part of an environment set with less than 2 minute changes results in a very chaotic display.",
				"DataVortex", false),
			new EnvironmentInfo("Flying Shapes", "Flying Shapes", "",
				"Mood: Random flying effects. Ambient energetic order and chaos."+
				"\n\nSpeed Suggestion: Similar at all progress speeds. "+
				"As the environment progresses there are slightly more items on screen at any time.",
				"FlyingShapes", false),
			new EnvironmentInfo("Foggy Sunset", "FoggySunset", "",
				"Mood: Slowly changing nostalgic and beautiful nature scene."+
				"\n\nSpeed Suggestion: Standard speed for a very relaxing experience. 2x or 5x speed to clear the clouds more quickly.", 
				"FoggySunset", false),
			new EnvironmentInfo("Glitter", "Glitter", "",
				"Mood: Sparkling walls drawn to the light."+
				"\n\nSpeed Suggestion: Nice at any speed. Faster progress speeds dissolve the walls more quickly.",
				"Glitter", false),
			new EnvironmentInfo("Green Spirals", "GreenSpirals", "",
				"Mood: Pulsing light with a slow spin. Energetic relaxation." +
				"\n\nSpeed Suggestion: Any speed. Faster speeds make the pulsing light sphere shrink more quickly.", 
				"GreenSpirals", false),
			new EnvironmentInfo("Holographic City", "HolographicCity", "",
				"Mood: Electronic city vista."+
				"\n\nSpeed Suggestion: Works well at any speed. For shorter sessions choose a faster speed.", 
				"HolographicCity", false),
			new EnvironmentInfo("Hypno Vortex", "Hypno Vortex", "",
				"Mood: Ambient electronic space symphony."+
				"\n\nSpeed Suggestion: Standard or 2x speed. Progress speed dramatically changes the speed of all elements in this environment."+
				"\n\nThis environment becomes overly chaotic at 5x speed, or when in sets with less than 7 minutes per item.", 
				"HypnoVortex", false),
			new EnvironmentInfo("Kaleidoscope", "Kaleidoscope", "",
				"Mood: Kaleidoscope spinning wheel of neon geometry."+
				"\n\nSpeed Suggestion: Any speed as most changes are random and not linked to speed. "+
				"There will be a greater range of possible changes at higher speeds.", 
				"Kaleidoscope", false),
			new EnvironmentInfo("Kaleidoscope Mandala", "Kaleidoscope Mandala", "",
				"Mood: Nostalgic music paired with saturated colors that wash over and into you." + 
				"\n\nTake your time and let the colors in." +
				"\n\nSpeed Suggestion: Any speed. Faster speeds cycle through colors more quickly but all speeds keep a relaxing feel.",
				"KaleidoscopeMandala", false),
			new EnvironmentInfo("Lissajous Curve", "LissajousCurve", "",
				"Mood: Curvey calculations."+
				"\n\nSpeed Suggestion: 2x speed. Standard speed only for people who meditate on mathematics.", 
				"LissajousCurve", false),
			new EnvironmentInfo("Particle Shapes", "ParticleShapes", "",
				"Mood: An epic particle evolution. Contantly morphing particle shapes with dramatic music."+
				"\n\nSpeed Suggestion: Standard is recommended, but any speed works well. Most of the movement in this environment is not affected by progress speed.", 
				"ParticleShapes", false),
			new EnvironmentInfo("Pink Squid Multispiral", "Pink Squid Multispiral", "",
				"Mood: Happy rainbow squid in a deep ocean."+
				"\n\nSpeed Suggestion: Most of the movement of this environment is random, so speed doesn't have much impact. "+
				"At faster speeds the jellyfish will grow in size more quickly.", 
				"PinkSquidMultispiral", false),
			new EnvironmentInfo("Starburst", "Starburst", "",
				"Mood: Abstract particle light rays. Ambient electronic."+
				"\n\nSpeed Suggestion: Standard is recommended, but any speed works well.", 
				"Starburst", false),
			new EnvironmentInfo("Starry Bloom", "StarryBloom", "",
				"Mood: Ambient upbeat glowing space scene."+
				"\n\nSpeed Suggestion: Standard speed is very engaging. Faster speeds are fine for shorter sessions.", 
				"StarryBloom", false),
			new EnvironmentInfo("Supernova", "Supernova", "",
				"Mood: Ambient, funky, electronic, abstract and repetitive - with occasional explosions of light."+
				"\n\nSpeed Suggestion: 2x. Faster speeds result in more frequent explosions of light.", 
				"Supernova", false),
			new EnvironmentInfo("Wave Vortex", "Wave Vortex", "",
				"Mood: Ambient outer space environment with a geometric wormhole."+
				"\n\nSpeed Suggestion: 2x provides the most interesting viewing experience. "+
				"If you want a more relaxing experience with slower pulsation choose Standard.", 
				"WaveVortex", false),
			new EnvironmentInfo("Glow Wave", "GlowWave", "",
				"Mood: Party at the end of the universe." + 
				"\n\nSpeed Suggestion: Standard speed (or 2x at the fastest). "+
				"This environment works better when there is time to settle into each developing part.", 
				"GlowWave", false),
			new EnvironmentInfo("Rainbow Spirals", "RainbowSpirals", "",
				"Mood: Beautiful abstract changing rainbow spiral shapes." +
				"\n\nSpeed Suggestion: Standard speed or 2x speed are strongly recommended. "+
				"There is a lot of random diversity which is missed at 5x speed, "+
				"although the environment looks nice at any speed.", 
				"RainbowSpirals", false),
			new EnvironmentInfo("Clouds Float By", "Clouds Float By", "",
				"Mood: Daydreaming, looking up at the sky, watching clouds roll by on a warm day." +
				"\n\nIf you spend a long time in this environment you will also experience sunset and night." +
				"\n\nSpeed Suggestion: Standard speed. All progress speeds are almost identical.", 
				"CloudsFloatBy", false),
			new EnvironmentInfo("Connected Spheres", "Connected Spheres", "",
				"Mood: Slow abstract outer space navigation." +
				"\n\nSpeed Suggestion: Standard speed. For faster journeys use faster speeds.", 
				"ConnectedSpheres", false),
			new EnvironmentInfo("Flock", "Flock", "",
				"Mood: Random lines chasing interacting elements. Very high level of diversity and randomness." +
				"\n\nSpeed Suggestion: Standard or 2x speed allows for the most diversity, as patterns have time to emerge before changing. "+
				"Highly engaging at any speed.", 
				"Flock", false),
			new EnvironmentInfo("Journey", "Journey", "",
				"Mood: A journey through colors, abstract shapes and frequently changing music including a lot of electronic music." +
				"\n\nSpeed Suggestion: Standard speed. "+
				"This environment finishes in about 7 minutes on Standard speed. Faster speeds are fine for very short sessions.", 
				"Journey", false),
			new EnvironmentInfo("Robot Guard", "RobotGuard", "",
				"Mood: Kids futuristic sci-fi scene with a giant robot and a little bit of a story." +
				"\n\nSpeed Suggestion: There is a lot going on even at Standard speed, "+
				"so Standard or 2x speed recommended for all ages.", 
				"RobotGuard", false),
			new EnvironmentInfo("Shooting Stars", "ShootingStars", "",
				"Mood: Starts as a relaxing cartoon cloudy evening. "+
				"Gets more active over time as shooting stars appear and the stars start shooting closer to you." +
				"\n\nSpeed Suggestion: For younger kids 2x or 5x speed may help keep attention.", 
				"ShootingStars", false),
			new EnvironmentInfo("Valley", "Valley", "", 
				"Mood: Relaxing, beautiful nature."+
				"\n\nSpeed Suggestion: Standard speed.", 
				"Valley", false),
			new EnvironmentInfo("Wine Cellar", "WineCellar", "",
				"Mood: Very slow progression with chill music." + 
				"\n\nSpeed Suggestion: For all but the most patient people 2x or higher speed is recommended.", 
				"WineCellar", false),
			new EnvironmentInfo("After The Tempest", "AfterTheTempest", "",
				"Mood: Beautiful nature scene with dramatic weather changes."+
				"\n\nSpeed Suggestion: Standard or 2x speed. If used in a set 5 minute changes or higher are recommended."+
				"\n\nIf this environment does not have enough time the music changes are very rapid.", 
				"AfterTheTempest", false),
			new EnvironmentInfo("Journey To The Red Planet", "JourneyToTheRedPlanet", "",
				"Mood: Cartoon rocket ship adventure." +
				"\n\nSpeed Suggestion: Standard speed. "+
				"As you travel to various Red Planet locations this environment changes completely giving Standard speed a fairly quick pace. "+
				"For shorter visits to each place choose a faster progress speed.", 
				"JourneyToTheRedPlanet", false),
			new EnvironmentInfo("Kids Shapes", "Kids Shapes", "",
				"Mood: Playful hearts, stars, bubbles, flowers and more."+
				"\n\nSpeed Suggestion: Standard if you will be training for more than 5 minutes. "+
				"All speeds look similar but Standard progresses more slowly from less to more particles.", 
				"KidsShapes", false),
			new EnvironmentInfo("Nucleic", "Nucleic", "",
				"Mood: Amino acid."+
				"\n\nSpeed Suggestion: Most engaging at 2x speed. For a longer journey use Standard speed. "+
				"On faster speeds everything moves faster and looks more ethereal.", 
				"Nucleic", false),
			new EnvironmentInfo("Petals of Light", "Petals of Light", "",
				"Mood: Beautiful energy. New age relaxation."+
				"\n\nSpeed Suggestion: Standard speed. Faster speeds provide a more energetic and less relaxing experience.", 
				"PetalsOfLight", false),
			new EnvironmentInfo("Rainbow Glass", "Rainbow Glass", "",
				"Mood: Playful rainbow light rays through stained glass." +
				"\n\nSpeed Suggestion: All speeds work well, faster speeds zoom out to reveal the end pattern more quickly."+
				"\n\nAt faster speeds continue to watch the zoom in and out cycle multiple times as each cycle will have new colors and patterns.", 
				"RainbowGlass", false),
			new EnvironmentInfo("Red Distortion", "Red Distortion", "",
				"Mood: Dark and a little scary. Moving through difficulties."+
				"\n\nSpeed Suggestion: Standard speed works best with the music. "+
				"Take your time and feel the mood.", 
				"RedDistortion", false),
			new EnvironmentInfo("Spheres", "Spheres", "",
				"Mood: Golden spheres over a metalic ocean."+
				"\n\nSpeed Suggestion: Standard speed is very engaging. "+
				"This environment looks nice at any speed, but some of the changes "+
				"will not appear at 5x speed.", 
				"Spheres", false),
			new EnvironmentInfo("Fish", "FishNew", "",
				"Mood: Ocean scenes. A random sequence of fish over a fading set of underwater locations." +
				"\n\nSpeed Suggestion: Standard speed is recommended. "+
				"Faster speeds progress more quickly through the randomized set of changing backgrounds.", 
				"Fish_new", false)
        };
        // The array is returned in declaration order; callers that want title order depend on the
        // constructors' sorting.
        return envInfo;
    }

    #endregion

    #region public static properties
    /// <summary>
    /// Returns the shared ER list. Custom ER sets are appended to it on the first read, and again
    /// on the next read after ReloadCustomSets sets the flag. Callers receive the live list, so
    /// changes they make affect every later reader.
    /// </summary>
    public static List<SetInfo> EnvironmentsSetsER
    {
        get
        {
            // Custom sets are loaded here rather than in the static initializer, so PlayerPrefs is
            // first read when this list is first needed.
            if (loadCustomSetsER)
            {
                environmentsSetsER.AddRange(GetCustomSets_ER());
                loadCustomSetsER = false;
            }
            return environmentsSetsER;
        }
    }

    /// <summary>
    /// Returns the shared HRV list as is; nothing is loaded lazily.
    /// </summary>
    public static List<SetInfo> EnvironmentsSetsHRV
    {
        get
        {
			return environmentsSetsHRV;
        }
    }

    /// <summary>
    /// Returns the shared SCL list as is; nothing is loaded lazily.
    /// </summary>
    public static List<SetInfo> EnvironmentsSetsSCL
    {
        get
        {
            return environmentsSetsSCL;
        }
    }

    /// <summary>
    /// Returns the shared HRVSCL list as is; nothing is loaded lazily.
    /// </summary>
    public static List<SetInfo> EnvironmentsSetsHRVSCL
    {
        get
        {
			return environmentsSetsHRVSCL;
        }
    }

    /// <summary>
    /// Returns the EA list. It is built on first read from the ER entries named OthersNew, AllNew
    /// and AllNewRandom, plus a new quick set. Custom EA sets are appended on the first read and
    /// after each ReloadCustomSets for EA.
    /// </summary>
    public static List<SetInfo> EnvironmentsSetsEA
    {
        get
        {
            // The build runs once per process, since the list is never set back to null; later
            // reads only check the custom-set flag.
            if (environmentsSetsEA == null)
            {
                environmentsSetsEA = new List<SetInfo>();

                SetInfo tmpSetInfo = null;
                // Reads the ER field, not the property, so building this list does not load custom
                // ER sets.
                for (int i = 0; i < environmentsSetsER.Count; i++)
                {
                    // The matching ER entries are added by reference, so the EA list and the ER
                    // list share these SetInfo objects. Shuffling or editing one is visible
                    // through both lists.
                    if (environmentsSetsER[i].set == SetInfo.Sets.OthersNew.ToString() ||
                        environmentsSetsER[i].set == SetInfo.Sets.AllNew.ToString() ||
                        environmentsSetsER[i].set == SetInfo.Sets.AllNewRandom.ToString()) environmentsSetsEA.Add(environmentsSetsER[i]);
                }
                // The EA quick set is its own object, unlike the three shared entries, so its
                // contents are kept apart from the ER quick set of the same name.
                tmpSetInfo = new SetInfo(SetInfo.Sets.CustomSetNotSavedNew.ToString(), "Quick Set (Not Saved)",
                    SetInfo.Sets.CustomSetNotSavedNew.ToString(), new EnvironmentInfo[0],
                    false, "", "RainbowSpirals");
                environmentsSetsEA.Add(tmpSetInfo);
            }

            // Runs after the built-in entries, so custom EA sets always follow them in the list.
            if (loadCustomSetsEA)
            {
                environmentsSetsEA.AddRange(GetCustomSets_EA());
                loadCustomSetsEA = false;
            }
            return environmentsSetsEA;
        }
    }
    #endregion

    #region public static methods
    /// <summary>
    /// Saves a custom set and returns true, or returns false for an empty environments array or for
    /// an existing name when force is false. It updates the names index, the title key and the
    /// items key, then flushes PlayerPrefs. In-memory set lists are not changed here.
    /// </summary>
    public static bool AddNewCustomSet(EnvironmentInfo[] environments, string pack, string subPack, string setTitle, bool force = false)
    {
        if (environments.Length == 0) return false;

        // Keys follow this scheme: pack "ER", subpack "PE" and title "Morning" give names index
        // "ERPE_CustomSetsNames", set key "ERPE_Morning" and title key "ERPE_Morning_Title".
        string key = pack + subPack + "_CustomSetsNames";
        string setName = pack + subPack + "_" + setTitle;
        string value = string.Empty;
        List<string> customSetNamesLst = new List<string>(GetCustomSetNames(pack, subPack));

		// A new name is appended at the end of the index. With force, an existing name keeps its
		// position and its stored title and items are overwritten below.
		if (!customSetNamesLst.Contains(setName)) 
			customSetNamesLst.Add(setName);
        else if (!force)
        {
            Debug.LogWarning("Custom set: " + setName + " already exists!");
            return false;
        }
        // Rewrites the whole index, e.g. names "ERPE_A" and "ERPE_B" become
        // "ERPE_A|nextItem|ERPE_B".
        for (int i = 0; i < customSetNamesLst.Count; i++)
        {
            if (i != 0) value += NextItemDelimiter;
            value += customSetNamesLst[i];
        }
        PlayerPrefs.SetString(key, value);
        //set title
        key = setName + "_Title";
        // The plain title is stored separately because GetCustomSets uses it as the display title,
        // while the key carries the pack and subpack prefix.
        PlayerPrefs.SetString(key, setTitle);

        key = setName;
        value = string.Empty;
        // Each environment is written as four fields joined by the option delimiter, and
        // environments are joined by the item delimiter. That order must match the indices
        // GetCustomSets reads.
        for (int i = 0; i < environments.Length; i++)
        {
            if (i != 0) value += NextItemDelimiter;
            value += environments[i].title;
            value += NextOptionDelimiter;
            value += environments[i].sceneName;
            value += NextOptionDelimiter;
            value += environments[i].preset;
            value += NextOptionDelimiter;
            value += environments[i].thumbnail;
        }
        PlayerPrefs.SetString(key, value);
        Debug.Log("Custom set added. Key: " + key + " Value: " + value);
        // Save flushes all three writes together, after the names index, title and items have been
        // set.
        PlayerPrefs.Save();
        return true;
    }

    /// <summary>
    /// Overwrites a custom set of the same title by calling AddNewCustomSet with force; it still
    /// returns false when environments is empty.
    /// </summary>
    public static bool SaveExistedCustomSet(EnvironmentInfo[] environments, string pack, string subPack, string setTitle)
    {
        return AddNewCustomSet(environments, pack, subPack, setTitle, true);
    }

    /// <summary>
    /// Deletes a custom set by its full key name. It drops the name from the index, rewrites the
    /// index, removes the title and items keys when present, and flushes PlayerPrefs. A null or
    /// empty name does nothing. In-memory set lists are not changed here.
    /// </summary>
    public static void RemoveCustomSet(string pack, string subPack, string setFullName)
    {
        if (string.IsNullOrEmpty(setFullName)) return;
        List<string> customSetNamesLst = new List<string>(GetCustomSetNames(pack, subPack));
        // List.Remove takes out the first equal name only, and leaves the list unchanged when the
        // name is absent; the index is still rewritten in either case.
        customSetNamesLst.Remove(setFullName);

        string key = pack + subPack + "_CustomSetsNames";
        string value = string.Empty;
        value = PlayerPrefs.GetString(key, string.Empty);
        value = string.Empty;
        // Rebuilds the index with the same join as AddNewCustomSet; removing the last name stores
        // an empty string rather than deleting the key.
        for (int i = 0; i < customSetNamesLst.Count; i++)
        {
            if (i != 0) value += NextItemDelimiter;
            value += customSetNamesLst[i];
        }

        Debug.Log("Set deleted: " + value);
        PlayerPrefs.SetString(key, value);
        //delete set title
        key = setFullName + "_Title";
        if(PlayerPrefs.HasKey(key))
        {
            Debug.Log("Delete: " + key);
            PlayerPrefs.DeleteKey(key);
        }
        //delete set environments
        key = setFullName;
        if(PlayerPrefs.HasKey(key))
        {
            Debug.Log("Delete: " + key);
            PlayerPrefs.DeleteKey(key);
        }
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Returns the custom set names stored for pack + subPack in saved order. A missing key or
    /// empty value yields an empty array, because the split drops empty entries.
    /// </summary>
    public static string[] GetCustomSetNames(string pack, string subPack)
    {
        string key = pack + subPack + "_CustomSetsNames";
        string value = string.Empty;
        return PlayerPrefs.GetString(key, string.Empty).Split(nextItemDelimiter,
            System.StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// True when a PlayerPrefs key with this exact name exists; pass the full key name such as
    /// "ERPE_Morning", not the plain title.
    /// </summary>
    public static bool CustomSetExists(string setName)
    {
        return PlayerPrefs.HasKey(setName) ? true : false;
    }

    /// <summary>
    /// Sets the load flag for ER or EA so that the next read of the matching property appends
    /// custom sets from PlayerPrefs again. Other pack values change nothing.
    /// </summary>
    public static void ReloadCustomSets(LevelManager.Pack pack)
    {
        switch(pack)
        {
            case LevelManager.Pack.ER:
                loadCustomSetsER = true;
                break;
            case LevelManager.Pack.EA:
                loadCustomSetsEA = true;
                break;
        }
    }
	#endregion
}
