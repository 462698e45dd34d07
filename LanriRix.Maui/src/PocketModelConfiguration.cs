/*
 * Reads and validates the sampler settings of a Pocket model bundle, then runs its iterative
 * decode loop. Read turns the bundle JSON into an immutable record and rejects out-of-range or
 * unsupported values up front. Sample then uses DecodeSteps and FlowType from that record to drive
 * a caller-supplied head function from noise to a final latent frame.
 */
using System.Linq;
using System.Text.Json;

namespace LanriRix.Maui;

internal sealed record PocketModelConfiguration(
    int LatentDimension,
    int TextEmbeddingDimension,
    int ConditioningDimension,
    double Temperature,
    double EosThreshold,
    int DecodeSteps,
    string FlowType)
{
    /// <summary>
    /// Every key other than flow_type and text_embedding_dim must be present; a missing one throws
    /// from GetProperty rather than taking a default.
    /// </summary>
    internal static PocketModelConfiguration Read(JsonElement bundle)
    {
        int Integer(string key, int low, int high)
        {
            int value = bundle.GetProperty(key).GetInt32();
            if (value < low || value > high) throw new InvalidDataException("Parametro Pocket non valido: " + key + ".");
            return value;
        }
        double Number(string key, double low, double high)
        {
            double value = bundle.GetProperty(key).GetDouble();
            if (!double.IsFinite(value) || value < low || value > high) throw new InvalidDataException("Parametro Pocket non valido: " + key + ".");
            return value;
        }
        // An absent flow_type means lsd, but an explicit null becomes the empty string and fails
        // the check below.
        string flow = bundle.TryGetProperty("flow_type", out JsonElement configured)
            ? configured.GetString() ?? ""
            : "lsd";
        if (flow is not ("lsd" or "flow_matching" or "drifting" or "pointwise"))
            throw new InvalidDataException("Sampler Pocket non supportato.");
        int conditioning = Integer("conditioning_dim", 1, 4096);
        // Without its own key, the text embedding width falls back to the conditioning width.
        int text = bundle.TryGetProperty("text_embedding_dim", out _)
            ? Integer("text_embedding_dim", 1, 4096)
            : conditioning;
        int steps = Integer("sampler_decode_steps", 1, 64);
        if ((flow is "drifting" or "pointwise") && steps != 1)
            throw new InvalidDataException("Il sampler Pocket richiede un solo passo.");
        return new(Integer("latent_dim", 1, 512), text, conditioning,
                   Number("temperature", 0, 10), Number("eos_threshold", -100, 100),
                   steps, flow);
    }

    internal float[] Sample(float[] noise, Func<float[], float, float, float[]> head)
    {
        float[] state = noise;
        for (int step = 0; step < DecodeSteps; step++)
        {
            // For 4 steps, step 1 gives s = 0.25 and t = 0.5, while flow_matching passes t = s =
            // 0.25.
            float s = (float)step / DecodeSteps;
            float t = FlowType == "flow_matching"
                ? s
                : (float)(step + 1) / DecodeSteps;
            float[] output = head(state, s, t);
            if (output.Length != state.Length || output.Any(v => !float.IsFinite(v)))
                throw new InvalidDataException("Il sampler Pocket ha prodotto un frame non valido.");
            float[] next = new float[state.Length];
            // Drifting takes the head output as the new state; the other flows add output /
            // DecodeSteps as an Euler step, so with 4 steps each output contributes a quarter.
            for (int i = 0; i < next.Length; i++)
                next[i] = FlowType == "drifting"
                    ? output[i]
                    : state[i] + output[i] / DecodeSteps;
            state = next;
        }
        return state;
    }
}
