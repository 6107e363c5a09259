namespace MihomoLauncher.Views
{
    /// <summary>
    /// State of the main window's check flow. Intro and NotChecked: nothing checked yet;
    /// SomeFailing and FailoverOk: a check has finished, with some rules unconnected or moved to
    /// another slot.
    /// </summary>
    public enum UiState { Intro, NotChecked, Idle, Checking, Done, SomeFailing, FailoverOk }

    /// <summary>Background tint of a tile's VPN plate.</summary>
    public enum PlateTint { Neutral, Green, Amber, Red }
}
