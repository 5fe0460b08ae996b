// Stand-in for Unity's scene module (UnityEngine.SceneManagement): the project imports the
// namespace but calls none of its members; the host has one scene.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
