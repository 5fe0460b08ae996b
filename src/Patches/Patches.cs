using HarmonyLib;
using Trash;

namespace AdminMenu.Patches {
// Static access to the invincibility settings for the patches below.
internal static class Invincibility {
  // When set, player damage goes through even while invincibility is on.
  internal static bool Bypass;
  /// <summary>
  /// Bypass affects players only; cart blocking ignores it.
  /// </summary>
  internal static bool PlayersBlocked => Plugin.InvinciblePlayers.Value && !Bypass;
  internal static bool CartBlocked => Plugin.InvincibleCart.Value;
}

// Blocks damage to players while player invincibility is on.
[HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.TakeDamage))]
internal static class InvinciblePlayersPatch {
  /// <summary>
  /// A Harmony prefix that returns false skips the original method, so no damage is applied.
  /// </summary>
  static bool Prefix() => !Invincibility.PlayersBlocked;
}

// Blocks damage to the cart while cart invincibility is on.
[HarmonyPatch(typeof(ShoppingCartController), nameof(ShoppingCartController.TakeDamage))]
internal static class InvincibleCartPatch {
  static bool Prefix() => !Invincibility.CartBlocked;
}

// The wheels take damage on their own as well.
[HarmonyPatch(typeof(ShoppingCartWheel), nameof(ShoppingCartWheel.TakeDamage))]
internal static class InvincibleWheelPatch {
  static bool Prefix() => !Invincibility.CartBlocked;
}

/// <summary>
/// Impact damage is a separate wheel method and needs its own block.
/// </summary>
[HarmonyPatch(typeof(ShoppingCartWheel), nameof(ShoppingCartWheel.TakeImpactDamage))]
internal static class InvincibleWheelImpactPatch {
  static bool Prefix() => !Invincibility.CartBlocked;
}
}
