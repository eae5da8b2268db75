// Stand-in for Unity's UI package (not Unity itself): the Text component.
namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";

        protected virtual void Awake() { }
    }
}
