/*
 * Gives derived components a T shortcut to LocalizationManager's GetString.
 */
using RoboSim;
using UnityEngine;

public class Translatable : MonoBehaviour
{
    protected string T(string text)
    {
        return SingletonObject<LocalizationManager>.instance.GetString(text);
    }
}
