// Stands in for the game's plug-in host API: Object, a prop placed in the world.
namespace Rage
{
    public class Object : Entity
    {
        public Object(Model model, Vector3 position) : base(model, position, 0f)
        {
            Height = 0.5f;
        }
    }
}
