using System.Diagnostics;
using System.IO;
using System.Text;

// Writes the origin phase trace at quit, to the file QUAMEVIK_ORIGIN_PHASE_TRACE names: one row
// per setOffset phase, then the registered-particle loop's counters when that trace ran.
static partial class OriginPhaseTrace {
    static void Save() {
        var text = new StringBuilder("phase\tcalls\tticks\tms\n");
        for (int i = 0; i < Names.Length; i++)
            Row(text, Names[i], calls[i], ticks[i]);
        string[] registered = { "registered_count", "registered_empty_read", "registered_read", "registered_write" };
        if (registeredCalls[0] != 0) {
            for (int i = 0; i < registered.Length; i++)
                Row(text, registered[i], registeredCalls[i], registeredTicks[i]);
            Row(text, "registered_coordinates", movedParticles, coordinateTicks);
        }
        File.WriteAllText(output, text.ToString());
    }

    static void Row(StringBuilder text, string name, long count, long elapsed) {
        text.Append(name).Append('\t').Append(count).Append('\t').Append(elapsed).Append('\t')
            .Append((elapsed * 1000.0 / Stopwatch.Frequency).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
    }
}
