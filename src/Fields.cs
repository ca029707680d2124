/*
 * Looks up private members of ExtractionPoint, TruckScreenText, PhysGrabObject and
 * StaticGrabObject once, when the class is first used, and wraps them in typed getters for the
 * patches. Most getters return null, false or 1 when their lookup failed, so a renamed member
 * disables a feature instead of throwing. CurrentState, IsShop and QuotaReached read their fields
 * without a guard. ValidateOrLog, run from Plugin.Awake after patching, logs each lookup that came
 * back null.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ExtractionConfirm
{
    internal static class Fields
    {
        /// <summary>
        /// AccessTools.Field returns null instead of throwing when the name is absent, and every
        /// null check in this class tests for that.
        /// </summary>
        private static readonly FieldInfo CurrentStateField =
            AccessTools.Field(typeof(ExtractionPoint), "currentState");
        private static readonly FieldInfo IsShopField =
            AccessTools.Field(typeof(ExtractionPoint), "isShop");
        private static readonly FieldInfo HaulCurrentField =
            AccessTools.Field(typeof(ExtractionPoint), "haulCurrent");
        private static readonly FieldInfo HaulGoalField =
            AccessTools.Field(typeof(ExtractionPoint), "haulGoal");
        /// <summary>
        /// Matching by parameter types selects the StateSet overload that takes a single State.
        /// </summary>
        private static readonly MethodInfo StateSetMethod =
            AccessTools.Method(typeof(ExtractionPoint), "StateSet",
                new Type[] { typeof(ExtractionPoint.State) });

        /// <summary>
        /// The instance field is static, so the sound getters read it with a null target.
        /// </summary>
        private static readonly FieldInfo TruckScreenInstanceField =
            AccessTools.Field(typeof(TruckScreenText), "instance");
        private static readonly FieldInfo ChargeChatLoopField =
            AccessTools.Field(typeof(TruckScreenText), "chargeChatLoop");
        private static readonly FieldInfo EngineRevSoundField =
            AccessTools.Field(typeof(TruckScreenText), "engineRevSound");
        private static readonly FieldInfo ChatMessageResultSuccessField =
            AccessTools.Field(typeof(TruckScreenText), "chatMessageResultSuccess");
        private static readonly FieldInfo ChatMessageResultFailField =
            AccessTools.Field(typeof(TruckScreenText), "chatMessageResultFail");

        private static readonly FieldInfo PlatformField =
            AccessTools.Field(typeof(ExtractionPoint), "platform");
        private static readonly FieldInfo HaulGoalScreenField =
            AccessTools.Field(typeof(ExtractionPoint), "haulGoalScreen");
        private static readonly FieldInfo TubeScreenTextField =
            AccessTools.Field(typeof(ExtractionPoint), "tubeScreenText");
        private static readonly FieldInfo EmojiScreenField =
            AccessTools.Field(typeof(ExtractionPoint), "emojiScreen");
        private static readonly FieldInfo EmojiLightField =
            AccessTools.Field(typeof(ExtractionPoint), "emojiLight");
        private static readonly FieldInfo EmojiLightIntensityField =
            AccessTools.Field(typeof(ExtractionPoint), "emojiLightIntensity");

        /// <summary>
        /// Both grab types carry their own grabbed field, so each gets a FieldInfo and an IsGrabbed
        /// overload.
        /// </summary>
        private static readonly FieldInfo GrabbedField =
            AccessTools.Field(typeof(PhysGrabObject), "grabbed");
        private static readonly FieldInfo StaticGrabbedField =
            AccessTools.Field(typeof(StaticGrabObject), "grabbed");

        public static bool IsGrabbed(StaticGrabObject obj)
        {
            // Checked before GetValue, because GetValue with a null target on an instance field
            // would throw.
            if (StaticGrabbedField == null || obj == null)
                return false;

            return (bool)StaticGrabbedField.GetValue(obj);
        }

        public static bool IsGrabbed(PhysGrabObject obj)
        {
            // A null object, as when SpawnNeutralized found no PhysGrabObject, reads as not
            // grabbed, so UpdateHold never starts a hold for it.
            if (GrabbedField == null || obj == null)
                return false;

            return (bool)GrabbedField.GetValue(obj);
        }

        public static Transform GetPlatform(ExtractionPoint point)
        {
            // Returning null lets SpawnHidden fall back to the point's own transform through its
            // ?? operator.
            if (PlatformField == null)
                return null;

            return (Transform)PlatformField.GetValue(point);
        }

        public static Transform GetHaulGoalScreenTransform(ExtractionPoint point)
        {
            if (HaulGoalScreenField == null)
                return null;

            object screen = HaulGoalScreenField.GetValue(point);
            // The as cast turns a missing or non-Component screen into null, and Unity's
            // overloaded != also treats a destroyed component as null. SpawnHidden then moves on
            // to the next spawn source.
            Component component = screen as Component;
            return component != null ? component.transform : null;
        }

        public static Transform GetTubeScreenTextTransform(ExtractionPoint point)
        {
            if (TubeScreenTextField == null)
                return null;

            object screen = TubeScreenTextField.GetValue(point);
            Component component = screen as Component;
            return component != null ? component.transform : null;
        }

        public static Transform GetEmojiScreenTransform(ExtractionPoint point)
        {
            if (EmojiScreenField == null)
                return null;

            object screen = EmojiScreenField.GetValue(point);
            Component component = screen as Component;
            return component != null ? component.transform : null;
        }

        // The raw haul goal screen object, for callers that work on it via
        // reflection.
        public static object GetHaulGoalScreenComponent(ExtractionPoint point)
        {
            if (HaulGoalScreenField == null)
                return null;

            return HaulGoalScreenField.GetValue(point);
        }

        public static Light GetEmojiLight(ExtractionPoint point)
        {
            if (EmojiLightField == null)
                return null;

            return EmojiLightField.GetValue(point) as Light;
        }

        public static float GetEmojiLightIntensity(ExtractionPoint point)
        {
            // A missing field yields an intensity of 1.
            if (EmojiLightIntensityField == null)
                return 1f;

            return (float)EmojiLightIntensityField.GetValue(point);
        }

        // Reads/writes a public "color" property on the component's runtime
        // type via reflection.
        public static Color? GetColorReflective(object component)
        {
            if (component == null)
                return null;

            // Type.GetProperty with only a name searches public properties, so a non-public color
            // is not found and null comes back.
            PropertyInfo prop = component.GetType().GetProperty("color");
            if (prop == null)
                return null;

            // The unboxing cast throws if the property is not of type Color.
            return (Color)prop.GetValue(component, null);
        }

        public static void SetColorReflective(object component, Color color)
        {
            if (component == null)
                return;

            PropertyInfo prop = component.GetType().GetProperty("color");
            // Without such a property the call does nothing.
            if (prop != null)
                prop.SetValue(component, color, null);
        }

        // Confirms all reflection targets resolved. Called once from Awake.
        public static void ValidateOrLog()
        {
            // Only logs. A failed lookup still reaches the getters, and most of their guards then
            // return a default.
            LogIfNull(CurrentStateField, "currentState");
            LogIfNull(IsShopField, "isShop");
            LogIfNull(HaulCurrentField, "haulCurrent");
            LogIfNull(HaulGoalField, "haulGoal");
            LogIfNull(StateSetMethod, "StateSet");

            LogIfNull(PlatformField, "platform");
            LogIfNull(HaulGoalScreenField, "haulGoalScreen");
            LogIfNull(TubeScreenTextField, "tubeScreenText");

            LogIfNull(TruckScreenInstanceField, "TruckScreenText.instance");
            LogIfNull(ChargeChatLoopField, "TruckScreenText.chargeChatLoop");
            LogIfNull(EngineRevSoundField, "TruckScreenText.engineRevSound");
            LogIfNull(ChatMessageResultSuccessField, "TruckScreenText.chatMessageResultSuccess");
            LogIfNull(ChatMessageResultFailField, "TruckScreenText.chatMessageResultFail");

            LogIfNull(GrabbedField, "PhysGrabObject.grabbed");
            LogIfNull(StaticGrabbedField, "StaticGrabObject.grabbed");

            LogIfNull(EmojiScreenField, "emojiScreen");
            LogIfNull(EmojiLightField, "emojiLight");
            LogIfNull(EmojiLightIntensityField, "emojiLightIntensity");
        }

        private static void LogIfNull(object member, string name)
        {
            // The parameter is object so that both FieldInfo and MethodInfo results can be
            // checked.
            if (member == null)
            {
                Plugin.Log.LogError("ExtractionConfirm: reflection lookup failed for '" + name + "' — field/method name may have changed.");
            }
        }

        public static ExtractionPoint.State CurrentState(ExtractionPoint point)
        {
            // No null guard here, so a failed lookup throws. The callers' catch blocks handle it:
            // the Update postfix logs only its first failure, and the StateSet prefix lets the
            // original run.
            return (ExtractionPoint.State)CurrentStateField.GetValue(point);
        }

        public static bool IsShop(ExtractionPoint point)
        {
            return (bool)IsShopField.GetValue(point);
        }

        public static bool QuotaReached(ExtractionPoint point)
        {
            int haulCurrent = (int)HaulCurrentField.GetValue(point);
            int haulGoal = (int)HaulGoalField.GetValue(point);
            // Meeting the goal exactly counts: haulCurrent 1000 with haulGoal 1000 gives true. 900
            // against 1000 gives false, and UpdateHold then plays the deny sound and sets Warning.
            return haulCurrent >= haulGoal;
        }

        public static void CallStateSet(ExtractionPoint point, ExtractionPoint.State value)
        {
            // Logs on every call when the method is missing, unlike ValidateOrLog's single report.
            if (StateSetMethod == null)
            {
                Plugin.Log.LogError("ExtractionConfirm: could not find ExtractionPoint.StateSet via reflection.");
                return;
            }

            // Invoke goes through the Harmony-patched StateSet, so the StateSetGatePatch prefix
            // sees this call. That is why UpdateHold calls ConfirmTracker.Allow first, so its
            // Success passes the gate.
            StateSetMethod.Invoke(point, new object[] { value });
        }

        public static Sound GetTruckChargeSound()
        {
            if (TruckScreenInstanceField == null || ChargeChatLoopField == null)
                return null;

            object instance = TruckScreenInstanceField.GetValue(null);
            // A null instance yields no sound, and StartHoldSound then logs a warning and plays
            // nothing.
            if (instance == null)
                return null;

            return (Sound)ChargeChatLoopField.GetValue(instance);
        }

        public static Sound GetTruckApproveSound()
        {
            if (TruckScreenInstanceField == null || ChatMessageResultSuccessField == null)
                return null;

            object instance = TruckScreenInstanceField.GetValue(null);
            if (instance == null)
                return null;

            return (Sound)ChatMessageResultSuccessField.GetValue(instance);
        }

        public static Sound GetTruckDenySound()
        {
            if (TruckScreenInstanceField == null || ChatMessageResultFailField == null)
                return null;

            object instance = TruckScreenInstanceField.GetValue(null);
            // A null result makes PlayOutcomeSound log the deny sound as unavailable and skip
            // playback.
            if (instance == null)
                return null;

            return (Sound)ChatMessageResultFailField.GetValue(instance);
        }
    }
}
