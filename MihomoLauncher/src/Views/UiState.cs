namespace MihomoLauncher.Views
{
    /// <summary>
    /// State of the main window's check flow. Intro and NotChecked are Idle (nothing checked yet);
    /// SomeFailing and FailoverOk are Done (a check has finished).
    /// </summary>
    public enum UiState { Idle, Checking, Done, Intro = Idle, NotChecked = Idle, SomeFailing = Done, FailoverOk = Done }

    /// <summary>Background tint of a tile's VPN plate.</summary>
    public enum PlateTint { Neutral, Green, Amber, Red }
}
