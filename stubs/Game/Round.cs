// Stand-in for the game's round and clock (the game can't be had here): RoundManager with its level generation,
// the moons, the weather, the clock and quota, and mold. The generators the game draws from are System.Random
// fields, as the game's are: the level's own ones are seeded from the map seed when a level is generated, and
// EnemySpawnRandom is made once and kept, so only the plug-in's reseeding makes it repeat a day.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public int levelID;
    public bool planetHasTime = true;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public int moldSpreadIterations;
    public int moldStartPosition;
    /// <summary>The scrap that can be found on this moon.</summary>
    public List<Item> spawnableScrap = new List<Item>();
}

public class WeatherEffect
{
    public string name;
    public GameObject effectObject;
    public GameObject effectPermanentObject;
    public bool effectEnabled;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public SelectableLevel currentLevel;
    public RuntimeDungeon dungeonGenerator;
    public Transform VehiclesContainer;
    public bool isSpawningEnemies;
    public bool bakedNavMesh;
    public Transform[] underwaterBounds;
    public List<GrabbableObject> scrapDroppedInShip = new List<GrabbableObject>();
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    public System.Random LevelRandom;
    public System.Random AnomalyRandom;
    public System.Random ScrapValuesRandom;
    public System.Random EnemySpawnRandom = new System.Random();
    /// <summary>When the day's first enemy comes out, in hours after landing (drawn from EnemySpawnRandom).</summary>
    public float firstEnemySpawnHour;
    /// <summary>The scrap generated on the moon this round: name, value and place.</summary>
    public readonly List<string> generatedScrap = new List<string>();

    private void Awake() => Instance = this;

    /// <summary>Everyone: the host's level load. A crewmate loads the moon's scene here too.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewLevelClientRpc(int randomSeed, int levelID)
    {
        if (ClientRpcSkip(nameof(GenerateNewLevelClientRpc), randomSeed, levelID)) return;
        StartOfRound sor = StartOfRound.Instance;
        sor.randomMapSeed = randomSeed;
        sor.currentLevelID = levelID;
        sor.currentLevel = sor.levels[levelID];
        sor.inShipPhase = false;
        currentLevel = sor.currentLevel;
        if (!SceneManager.GetSceneByName(currentLevel.sceneName).IsValid())
            SceneManager.LoadScene(currentLevel.sceneName, LoadSceneMode.Additive);
        InitializeRandomNumberGenerators();
        dungeonGenerator.Generator.Generate(LevelRandom.Next());
        firstEnemySpawnHour = (float)(EnemySpawnRandom.NextDouble() * 6.0);
        if (IsServer) SpawnScrapInLevel();
        isSpawningEnemies = true;
        StartCoroutine(LoadNewLevelWait());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeRandomNumberGenerators()
    {
        int seed = StartOfRound.Instance.randomMapSeed;
        LevelRandom = new System.Random(seed);
        AnomalyRandom = new System.Random(seed + 5);
        ScrapValuesRandom = new System.Random(seed + 210);
    }

    /// <summary>The landing: the descent, then the doors.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator LoadNewLevelWait()
    {
        yield return new WaitForSeconds(2f);
        yield return new WaitForSeconds(1f);
        StartOfRound.Instance.StartCoroutine(StartOfRound.Instance.openingDoorsSequence());
    }

    /// <summary>Host: the moon's scrap, its kind and place from AnomalyRandom and LevelRandom, its value from
    /// ScrapValuesRandom.</summary>
    private void SpawnScrapInLevel()
    {
        generatedScrap.Clear();
        List<Item> pool = currentLevel.spawnableScrap;
        int count = pool.Count == 0 ? 0 : AnomalyRandom.Next(2, 5);
        Scene moon = SceneManager.GetSceneByName(currentLevel.sceneName);
        Scene before = SceneManager.GetActiveScene();
        SceneManager.SetActiveScene(moon);
        for (int i = 0; i < count; i++)
        {
            Item item = pool[AnomalyRandom.Next(pool.Count)];
            var at = new Vector3(LevelRandom.Next(-60, 60), -200f, LevelRandom.Next(-60, 60));
            GameObject go = Instantiate(item.spawnPrefab, at, Quaternion.identity);
            GrabbableObject g = go.GetComponent<GrabbableObject>();
            g.SetScrapValue(ScrapValuesRandom.Next(item.minValue, item.maxValue));
            g.isInFactory = true;
            go.GetComponent<NetworkObject>().Spawn();
            generatedScrap.Add($"{item.itemName} ({g.scrapValue}) at {at}");
        }
        SceneManager.SetActiveScene(before);
    }

    /// <summary>Host: the enemies are removed while the ship leaves.</summary>
    public void UnloadSceneObjectsEarly()
    {
        foreach (EnemyAI enemy in FindObjectsOfType<EnemyAI>())
            if (enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned) enemy.NetworkObject.Despawn();
        SpawnedEnemies.Clear();
    }

    /// <summary>Host: items left outside the ship are removed at the end of the round.</summary>
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        if (!IsServer) return;
        foreach (GrabbableObject g in FindObjectsOfType<GrabbableObject>())
        {
            if (g.NetworkObject == null || !g.NetworkObject.IsSpawned || g.isHeld) continue;
            if (despawnAllItems || !g.isInShipRoom) g.NetworkObject.Despawn();
        }
    }

    public void ResetEnemyVariables()
    {
        SpawnedEnemies.Clear();
        isSpawningEnemies = false;
    }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;

    public WeatherEffect[] effects = new WeatherEffect[0];
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public float currentWeatherVariable;
    public float currentWeatherVariable2;
    public bool movingGlobalTimeForward;
    public bool currentDayTimeStarted;
    public float currentDayTime;
    public float normalizedTimeOfDay;
    public DayMode dayMode;
    public int numberOfHours = 18;
    public float lengthOfHours = 60f;
    public float totalTime => lengthOfHours * numberOfHours;
    public float globalTime;
    public float globalTimeSpeedMultiplier = 1f;
    public float timeUntilDeadline;
    public int daysUntilDeadline;
    public int hoursUntilDeadline;
    public int profitQuota = 130;
    public int quotaFulfilled;
    public int timesFulfilledQuota;
    public float luckValue;
    public bool hasShownAdThisQuota;
    public List<int> furniturePlacedAtQuotaStart = new List<int>();
    public string deadlineText = "";

    private void Awake() => Instance = this;

    public void StartDay(SelectableLevel level)
    {
        currentDayTime = 0f;
        normalizedTimeOfDay = 0f;
        dayMode = DayMode.Dawn;
        currentLevelWeather = level.currentWeather;
        if (currentLevelWeather != LevelWeatherType.None && (int)currentLevelWeather < effects.Length)
        {
            WeatherEffect effect = effects[(int)currentLevelWeather];
            effect.effectEnabled = true;
            if (effect.effectPermanentObject != null) effect.effectPermanentObject.SetActive(true);
        }
        currentDayTimeStarted = level.planetHasTime;
        movingGlobalTimeForward = level.planetHasTime;
    }

    public void EndDay()
    {
        currentDayTimeStarted = false;
        movingGlobalTimeForward = false;
        timeUntilDeadline = Mathf.Max(0f, timeUntilDeadline - totalTime);
        UpdateProfitQuotaCurrentTime();
    }

    private void Update()
    {
        if (!movingGlobalTimeForward || !currentDayTimeStarted) return;
        currentDayTime = Mathf.Min(totalTime, currentDayTime + Time.deltaTime * globalTimeSpeedMultiplier);
        globalTime += Time.deltaTime * globalTimeSpeedMultiplier;
        normalizedTimeOfDay = currentDayTime / totalTime;
        dayMode = (DayMode)Mathf.Min(3, (int)(normalizedTimeOfDay * 4f));
    }

    public void DisableAllWeather(bool deactivateObjects = false)
    {
        foreach (WeatherEffect effect in effects)
        {
            effect.effectEnabled = false;
            if (deactivateObjects && effect.effectObject != null) effect.effectObject.SetActive(false);
        }
    }

    public void UpdateProfitQuotaCurrentTime()
    {
        daysUntilDeadline = Mathf.FloorToInt(timeUntilDeadline / totalTime);
        hoursUntilDeadline = Mathf.FloorToInt(timeUntilDeadline / lengthOfHours) - daysUntilDeadline * numberOfHours;
        deadlineText = $"PROFIT QUOTA: {quotaFulfilled} / {profitQuota}\nDEADLINE: {daysUntilDeadline} days";
    }
}

public class MoldSpreadState
{
    public List<int> destroyedMold = new List<int>();
}

public class MoldSpreadManager : MonoBehaviour
{
    public MoldSpreadState[] planetMoldStates = new MoldSpreadState[0];
    public List<GameObject> moldObjects = new List<GameObject>();

    public void RemoveAllMold()
    {
        foreach (GameObject mold in moldObjects) if (mold != null) Destroy(mold);
        moldObjects.Clear();
    }
}
