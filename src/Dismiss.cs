using HarmonyLib;
using UnityEngine;

namespace SpiritAnimism;

/// Tell the summons standing around to go.
///
/// Only summons the caller owns are sent. The one the caller is riding stays
/// unless the config allows dismissing it while mounted.
internal static class Dismiss
{
    public static void MySummons()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        int sent = 0;
        bool stayingMounted = false;
        foreach (Summon summon in Summons.Mine())
        {
            // The mount is refused rather than sent: unmounting on a key is the
            // kind of surprise nobody wants, but the player is told why it stayed.
            if (!Saddles.DismissWhileRiding.Value && Saddles.IsRiding(player, summon)) { stayingMounted = true; continue; }
            // An unowned view is claimed first; a view already owned by another peer is left with
            // that owner.
            if (!summon.View.HasOwner()) summon.View.ClaimOwnership();
            summon.View.InvokeRPC(ZNetView.Everybody, "RPC_UnSummon");
            sent++;
        }
        Plugin.Log.LogInfo($"Dismissed {sent} summon(s)");
        string text = sent > 0 ? $"Dismissed {sent} spirit{(sent == 1 ? "" : "s")}" : "";
        // When spirits were sent and the mount stayed, both notes share one message, e.g.
        // "Dismissed 2 spirits. Dismount to dismiss your mount".
        if (stayingMounted) text = (text == "" ? "" : text + ". ") + "Dismount to dismiss your mount";
        // With nothing sent and no mount kept, the text stays empty and no message is shown.
        if (text != "") player.Message(MessageHud.MessageType.Center, text);
    }

    /// Keybinds must not fire while the chat or the console is open.
    public static bool InputIsFree() =>
        !Console.IsVisible() && !Menu.IsVisible()
        && (Chat.instance == null || !Chat.instance.HasFocus());
}
