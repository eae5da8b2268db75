/*
 * A Text component whose Awake only calls the base Awake.
 */
using UnityEngine;

using UnityEngine.UI;

public class Touchable : Text
{
    protected override void Awake()
    {
        base.Awake();
    }
}
