using UnityEngine;
namespace IvoryBastion {
// Credits the exact elapsed work of a continuously eligible owner. A late tick
// continues that owner's clock; never substitutes the run's absolute elapsed time.
internal sealed class BastionProductionClock {
    private float previousTime;
    private bool sampled, previouslyProducing;
    internal void Reset() { sampled = false; previouslyProducing = false; previousTime = 0f; }
    internal float Sample(float runTime, bool timerRunning, bool eligible) {
        if (float.IsNaN(runTime) || float.IsInfinity(runTime) || runTime < 0f) {
            Reset(); return 0f;
        }
        float dt = sampled ? runTime - previousTime : 0f;
        // Time is credited only if eligible on both the previous and current sample; the first
        // sample or a restart after being ineligible gives 0.
        bool produce = sampled && previouslyProducing && timerRunning && eligible && dt > 0f;
        // The time is stored even when nothing is paid, so a gap while ineligible is never
        // credited later.
        previousTime = runTime; sampled = true;
        previouslyProducing = timerRunning && eligible;
        return produce ? dt : 0f;
    }
}
}
