using UnityEngine.Playables;

/// <summary>
/// The mixer of every track that mixes nothing: each clip's behaviour does its own work.
/// </summary>
public class DefaultMixerBehaviour : PlayableBehaviour
{
}
