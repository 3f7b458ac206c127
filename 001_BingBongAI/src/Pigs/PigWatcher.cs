using UnityEngine;

namespace BingBongAI.Pigs;

/// <summary>Asks the pig mod, once a second, what its pigs are up to; see PigsBridge.Tick.</summary>
internal sealed class PigWatcher : MonoBehaviour
{
  private float _next;

  private void Update()
  {
    if (Time.time < _next) return;
    // Scheduled from the current time, so a slow frame never causes catch-up ticks.
    _next = Time.time + 1f;
    PigsLink.Tick();
  }
}
