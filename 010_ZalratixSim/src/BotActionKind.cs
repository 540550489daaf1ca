namespace Zalratix.Sim
{
    /// <summary>
    /// The kinds of action a bot can take.
    /// Actions the itinerary can hold. The pilot itself only carries out WalkTo and Wait; every
    /// other kind stops it until the harness calls CompleteAction.
    /// </summary>
    public enum BotActionKind { WalkTo, Mine, Place, Wait, Restart, Die }
}
