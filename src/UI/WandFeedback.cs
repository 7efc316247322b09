/*
 * Gives the player feedback when they choose spells. It shows centre-screen messages through the
 * message HUD and a short particle burst in the spell's colour at the wand tip. The particle
 * system is built on the first flash and kept across scene loads until Dispose destroys it.
 * Headless builds skip both the messages and the flash.
 */
using Jotunn.Managers;
using UniversalWand.Core;
using UnityEngine;

namespace UniversalWand.UI;

internal sealed class WandFeedback
{
    private GameObject _flashObject;
    private ParticleSystem _flash;

    internal void ShowSelected(Player player, SpellDefinition definition, int quality)
    {
        ShowMessage(definition.DisplayName + " — Level " + quality);
        Flash(player, new Color(definition.Red, definition.Green, definition.Blue, 1f));
    }

    internal void ShowLocked() => ShowMessage("Not yet unlocked.");
    internal void ShowNoSpells() => ShowMessage("No spells unlocked.");
    internal void ShowAlternateUnavailable() => ShowMessage("Alternate spell unavailable.");
    internal void ShowSourceUnavailable() => ShowMessage("Spell source unavailable.");
    internal void ShowCustom(string text) => ShowMessage(text);

    private static void ShowMessage(string text)
    {
        if (GUIManager.IsHeadless() || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
    }

    private void Flash(Player player, Color color)
    {
        if (GUIManager.IsHeadless() || player == null) return;
        EnsureFlash();
        Transform hand = null;
        var visual = player.GetVisEquipment();
        if (visual != null && visual.m_rightHand != null)
        {
            hand = visual.m_rightHand;
            // Looks under the right hand for the WandTip marker that UniversalWandVisualFactory
            // puts under its generated model; if none is found, the flash uses the hand itself.
            foreach (var child in visual.m_rightHand.GetComponentsInChildren<Transform>())
            {
                if (child.name == "WandTip" && child.parent != null && child.parent.name == "UniversalWandModel")
                {
                    hand = child;
                    break;
                }
            }
        }
        // With no hand transform, the flash sits about 0.45 units in front of the player's origin
        // and 1.25 units above it.
        _flashObject.transform.position = hand != null ? hand.position : player.transform.position + player.transform.forward * .45f + Vector3.up * 1.25f;
        var main = _flash.main;
        main.startColor = color;
        // Clearing first removes any particles left from an earlier burst, so a quick second
        // switch shows only the new colour.
        _flash.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        _flash.Emit(10);
    }

    private void EnsureFlash()
    {
        if (_flash != null) return;
        _flashObject = new GameObject("UniversalWandSwitchFlash") { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(_flashObject);
        _flash = _flashObject.AddComponent<ParticleSystem>();
        var main = _flash.main;
        main.loop = false; main.playOnAwake = false; main.duration = .18f;
        main.startLifetime = .18f; main.startSpeed = .35f; main.startSize = .055f; main.maxParticles = 24;
        // With emission turned off, particles come only from the explicit Emit(10) call in Flash.
        var emission = _flash.emission; emission.enabled = false;
        var shape = _flash.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .035f;
    }

    internal void Dispose()
    {
        if (_flashObject != null) Object.Destroy(_flashObject);
        _flashObject = null;
        _flash = null;
    }
}
