// Stand-in for the ThreeEyedGames decal component the game uses; not that library.
using UnityEngine;

namespace ThreeEyedGames
{
    public class Decal : MonoBehaviour
    {
        public Material Material;
        public float Fade = 1f;
    }
}
