// Stand-in for the game's own enums (the game can't be had here).
public enum CauseOfDeath
{
    Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning,
    Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped, Scratching,
}

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public enum DayMode { Dawn, Noon, Sundown, Midnight }

public enum ScreenShakeType { Small, Big, Long, VeryStrong }
