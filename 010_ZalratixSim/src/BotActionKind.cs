namespace Zalratix.Sim
{
    /// <summary>
    /// The kinds of action a bot can take.
    /// </summary>
    public enum BotActionKind { WalkTo, Mine, Place, Wait, Restart, Die }
}
