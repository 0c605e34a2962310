// Stands in for the game's plug-in host API: Player, the local player, whose Character is the player's ped.
namespace Rage
{
    public sealed class Player
    {
        internal Player(Ped character) { Character = character; }

        public Ped Character { get; internal set; }
    }
}
