namespace Zalratix.RaiderController
{
    /// <summary>The timed abilities a raider's body has running, with the seconds each has left.</summary>
    public struct RaiderAbilityState
    {
        public bool Flying;
        public float FlySeconds;
        public bool Parachuting;
        public float ParachuteSeconds;
    }
}
