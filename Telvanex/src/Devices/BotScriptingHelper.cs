using Telvanex.Shared.Units;
using System;
using System.Globalization;
using System.Linq;

namespace Telvanex.Devices
{
    public static class BotScriptingHelper
    {
        public enum LimitTriggerSignals
        {
            Deflection,
            ZPosition
        }

        /// <summary>
        /// This actions jumps to the abort script.
        /// </summary>
        public static uint JmpAbort()
        {
            return JmpToAction(AbortScriptId);
        }

        public static uint JmpToAction(uint scriptId)
        {
            if (scriptId >= 32) throw new ArgumentOutOfRangeException();
            return 32 | scriptId;
        }

        private const int NextAction = 16;

        public const int AbortSignal = 0;
        public const int ContinueSignal = 1;

        /// <summary>
        /// ScriptId of the abort script.
        /// </summary>
        public const int AbortScriptId = 1;

        /// <summary>
        /// An action which is appended at the end of the execution list.
        /// </summary>
        /// <returns></returns>
        public static string AbortAction()
        {
            return "{op:move_lin_rel,axis:0,delta:0.01,speed:0.05}";
        }

        public static string Approach(Length approachPos, Length approachPosFast, Velocity speedApproach, Velocity speedApproachFast, Length retractHeight, Velocity speedRetract, params string[] triggers)
        {
            string triggerArg = "";
            if (triggers != null && triggers.Length > 0)
            {
                triggerArg = $",triggers:[{string.Join(",", triggers)}]";
            }
            return string.Create(CultureInfo.InvariantCulture, $"{{op:approach,axis:0," +
               $"approach_pos:{approachPos.ToMillimeter()}," +
               $"speed_approach:{speedApproach.Distance.ToMillimeter()}," +
               $"retract_height:{retractHeight.ToMillimeter()}," +
               $"speed_retract:{speedRetract.Distance.ToMillimeter()}," +
               $"approach_pos_fast:{approachPosFast.ToMillimeter()}," +
               $"speed_approach_fast:{speedApproachFast.Distance.ToMillimeter()}" +
               $"{triggerArg}}}");

        }

        /// <summary>
        /// Creates a movement operation record to a given axis and position with a specific velocity, target pos interpreted as absolute value.
        /// Action can be interrupted by several events.
        /// </summary>
        public static string LinAbs(Length pos, Velocity speed, params string[] triggers)
        {
            string triggerArg = "";
            if (triggers != null && triggers.Length > 0)
            {
                triggerArg = $",triggers:[{string.Join(",", triggers)}]";
            }
            return FormattableString.Invariant($"{{op:move_lin_abs,axis:0,targetpos:{pos.ToMillimeter()},speed:{speed.Distance.ToMillimeter()}{triggerArg}}}");
        }

        public static string BeginMoveX(Length xpos, Velocity speed)
        {
            return FormattableString.Invariant($"{{op:begin_move_lin_abs,axis:0,targetpos:{xpos.ToMillimeter()},speed:{speed.Distance.ToMillimeter()}}}");
        }

        public static string BeginMoveY(Length ypos, Velocity speed)
        {
            return FormattableString.Invariant($"{{op:begin_move_lin_abs,axis:1,targetpos:{ypos.ToMillimeter()},speed:{speed.Distance.ToMillimeter()}}}");
        }

        public static string BeginMoveXY(Length xpos, Length ypos, Velocity speed)
        {
            return FormattableString.Invariant($"{{op:begin_move_lin_abs_xy,targetposx:{xpos.ToMillimeter()},targetposy:{ypos.ToMillimeter()},speed:{speed.Distance.ToMillimeter()}}}");
        }

        public static string KeepSp(double sp, double p, double i, double d, params string[] triggers)
        {
            string triggerArg = "";
            if (triggers != null && triggers.Length > 0)
            {
                triggerArg = $",triggers:[{string.Join(",", triggers)}]";
            }
            return FormattableString.Invariant($"{{op:keep_sp,setpoint:{sp},p:{p},i:{i},d:{d}{triggerArg}}}");
        }

        public static string LinRel(Length delta, Velocity speed, params string[] triggers)
        {
            string triggerArg = "";
            if (triggers != null && triggers.Length > 0)
            {
                triggerArg = $",triggers:[{string.Join(",", triggers)}]";
            }
            return FormattableString.Invariant($"{{op:move_lin_rel,axis:0,delta:{delta.ToMillimeter()},speed:{speed.Distance.ToMillimeter()}{triggerArg}}}");
        }

        public static string KeepPos(params string[] triggers)
        {
            if (triggers == null || triggers.Length == 0)
                throw new ArgumentException("triggers");
            string triggerArg = $",triggers:[{string.Join(",", triggers)}]";
            return $"{{op:keep_pos{triggerArg}}}";
        }

        public static string RunPrintList(int nextTriggerValue, string[] triggers)
        {
            if (triggers == null || triggers.Length == 0)
                throw new ArgumentException("triggers");

            string triggerArg = $",triggers:[{string.Join(",", triggers)}]";
            return $"{{op:runpl,nexttrg:{nextTriggerValue}{triggerArg}}}";
        }

        public static string SetDigitalOutput(bool? highOnStart, bool? highOnExit, string[] triggers)
        {
            if (triggers == null || triggers.Length == 0)
                throw new ArgumentException("triggers");
            string triggerArg = $",triggers:[{string.Join(",", triggers)}]";

            Func<bool?, int> outputLevelCode = (b) => b.HasValue ? (b.Value ? 2 : 1) : 0;

            return $"{{op:set_dout,start:{outputLevelCode(highOnStart)},end:{outputLevelCode(highOnExit)}{triggerArg}}}";
        }

        public static string LimitTrigger(double deflection, LimitTriggerSignals signal)
        {
            return LimitTriggerEx(deflection, signal, NextAction);
        }

        public static string LimitTriggerEx(double deflection, LimitTriggerSignals signal, uint exitaction)
        {
            string signalCode;
            switch (signal)
            {
                case LimitTriggerSignals.Deflection:
                    signalCode = "d";
                    break;
                case LimitTriggerSignals.ZPosition:
                    signalCode = "z";
                    break;

                default:
                    throw new ArgumentOutOfRangeException("signal");
            }

            return FormattableString.Invariant($"{{name:trg_limit,limit:{deflection},acceptwhilelower:1,signal:{signalCode},inclusive:1,exitaction:{exitaction}}}");
        }

        public static string LimitTriggerIfLower(double deflection, LimitTriggerSignals signal)
        {
            string signalCode;
            switch (signal)
            {
                case LimitTriggerSignals.Deflection:
                    signalCode = "d";
                    break;
                case LimitTriggerSignals.ZPosition:
                    signalCode = "z";
                    break;

                default:
                    throw new ArgumentOutOfRangeException("signal");
            }

            return FormattableString.Invariant($"{{name:trg_limit,limit:{deflection},acceptwhilelower:0,signal:{signalCode},inclusive:1,exitaction:{NextAction}}}");
        }

        public static string RetractOnSignalTrigger()
        {
            return $"{{name:trg_usersignal,signalid:{AbortSignal},autoclear:1,exitaction:{JmpAbort()}}}";
        }

        public static string SignalTrigger(uint signalId)
        {
            return $"{{name:trg_usersignal,signalid:{signalId},autoclear:1,exitaction:{NextAction}}}";
        }

        public static string MoveFinishedTrigger(bool x, bool y, bool z)
        {
            Func<bool, int> waitFlag = (b) => b ? 1 : 0;
            return $"{{name:trg_movefinished,waitx:{waitFlag(x)},waity:{waitFlag(y)},waitz:{waitFlag(z)},exitaction:{NextAction}}}";
        }

        public static string TimeTrigger(Time duration)
        {
            return FormattableString.Invariant($"{{name:trg_timespan,timespan:{duration.ToSeconds()},inclusive:1,exitaction:{NextAction}}}");
        }

        public static string TimeoutAbortTrigger(Time duration)
        {
            return FormattableString.Invariant($"{{name:trg_timespan,timespan:{duration.ToSeconds()},inclusive:1,exitaction:{JmpAbort()}}}");
        }

        public static string DeltaLimitTrigger(double deflectionDelta, bool acceptWhileLower, uint window = 100)
        {
            return DeltaLimitTriggerEx(deflectionDelta, acceptWhileLower, window, NextAction);
        }

        public static string DeltaLimitTriggerEx(double deflectionDelta, bool acceptWhileLower, uint window, uint exitaction)
        {
            int accLow = acceptWhileLower == true ? 1 : 0;
            return FormattableString.Invariant($"{{name:trg_dlimit,dlimit:{deflectionDelta},inclusive:1,acceptwhilelower:{accLow},window:{window},exitaction:{exitaction}}}");
        }
    }
}
