/*
 * Tracks one native start: Begin admits a single invocation when ready, and Complete records the
 * attempt and any failure.
 */
namespace UniversalIVAEditor {
    public class MASStartGate {
        public bool Attempted, Invoking, Failed;
        public bool Begin(bool ready) { if (!ready || Attempted || Invoking || Failed) return false; Invoking = true; return true; }
        public void Complete(bool success) { Invoking = false; Attempted = true; Failed |= !success; }
    }
}
