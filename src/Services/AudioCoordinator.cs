/*
 * Static broadcast point that lets any code ask every subscriber to stop playing previews.
 */
namespace Torsario.Launcher.Services
{
    public static class AudioCoordinator
    {
        public static event Action? StopPreviewsRequested;
        public static void RequestStopPreviews() => StopPreviewsRequested?.Invoke();
    }
}
