namespace HideAndSeekMonster
{
    // the monster's special; travels in messages as an int
    internal enum AbilityType
    {
        None, Laser, Shot, Sprint, Leap, Reveal, Throw, Shockwave, FlyingCharge, Bomb, Puke, Levitate, Slam, Pull,
        Gamble, FlyingGrab, ZeroGGrab, NoxiousGas, Swarm, Charge, Lunge, ItemThrow, Tornado, Launch, Impulse, Lasso,
        BalloonMines, TumbleBash
    }

    // Lobby = no round running
    internal enum Phase { Lobby, Hiding, Hunting }

    // travels as an int; the menu's Abort button sends 2
    internal enum Winner { Seeker = 0, Hiders = 1, MonsterDied = 3, Aborted = 2 }

    internal enum GameMode { Monster, Classic }

    internal enum UiLanguage { English, Deutsch }
}
