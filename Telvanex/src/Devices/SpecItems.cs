/*
 * Supplies the "axis" set of spectroscopy phases: a builder maps each phase descriptor to a
 * factory, creates fresh phases on demand and draws a row of icons summarising a configured
 * sequence. Each phase is a BotSpec subclass that keeps its editable settings as quantified
 * values, can copy itself including user settings, and turns itself into a script string through
 * BotScriptingHelper. Phases with a deflection setpoint pass it through the conversion function
 * given to the builder before expressing it in volts. Every phase's script gets a
 * retract-on-signal trigger.
 */
using Telvanex.Shared.Units;
using Telvanex.Shared.Spectroscopy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using static Telvanex.Devices.BotScriptingHelper;


namespace Telvanex.Devices
{	public class BotSpecItems : ISpectroscopyBuilder
	{
		/// <summary>
		/// Each key comes from a phase's Desc property, which builds a new descriptor on every
		/// access, so lookups must use the instances from GetPhaseTypes or descriptors that compare
		/// equal to them.
		/// </summary>
		private readonly Dictionary<SpectroscopyPhaseDescriptor, Func<ISpectroscopyPhase>> ctorMap;

		/// <summary>
		/// The factories capture zrange and mkAbsDeflection, so every phase built later shares the
		/// same lower z limit and deflection conversion; only ToSpSpec reads the range, and only
		/// ToSpSpec and KeepSpSpec use the conversion.
		/// </summary>
		public BotSpecItems(Range<Length> zrange, Func<Deflection, Deflection> mkAbsDeflection)
		{	// Generic spectroscopy phase constructors.
			ctorMap = new Dictionary<SpectroscopyPhaseDescriptor, Func<ISpectroscopyPhase>>
				{	{ ToSpSpec.Desc   , () => new ToSpSpec(zrange.Min, mkAbsDeflection)     }
				,	{ KeepSpSpec.Desc, () => new KeepSpSpec(mkAbsDeflection)  }
				,	{ RelPosSpec .Desc, () => new RelPosSpec()             }, { AbsPosSpec.Desc, () => new AbsPosSpec()    }
				,	{ KeepPosSpec.Desc, () => new KeepPosSpec()            }                                               }
			;
		}

		/// <summary>
		/// Returns the map's own keys, one per phase kind registered in the constructor.
		/// </summary>
		public IEnumerable<SpectroscopyPhaseDescriptor> GetPhaseTypes()
			=> ctorMap.Keys;

		/// <summary>
		/// Runs the stored factory, so each call yields a new phase with default settings; an
		/// unregistered descriptor makes the indexer throw KeyNotFoundException.
		/// </summary>
		public ISpectroscopyPhase BuildInstance(SpectroscopyPhaseDescriptor desc)
			=> ctorMap[desc]();

		public string Name => "axis";

		/// <summary>
		/// An empty sequence gives an italic placeholder; otherwise each phase becomes one icon in
		/// a left-aligned horizontal row that the Viewbox scales uniformly to at most 60 units
		/// high. The cast to BotSpec fails for phases not built by this class.
		/// </summary>
		public UIElement GetGraphicalSummary(IEnumerable<ISpectroscopyPhase> items)
		{	if (!items.Any())
				return new TextBlock {Text = "no configuration", FontStyle = FontStyles.Italic};

			Viewbox vb = new Viewbox {Stretch = Stretch.Uniform, MaxHeight = 60};
			StackPanel stpanel = new StackPanel {Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left};
			foreach (ISpectroscopyPhase item in items)
				stpanel.Children.Add(new IconSummary((BotSpec)item));

			vb.Child = stpanel;

			return vb;
		}

		/// <summary>
		/// Holds the deflection at a setpoint under PID feedback for a set duration; the default
		/// gains are P = -0.001, I = -0.0005, D = 0.
		/// </summary>
		internal class KeepSpSpec : BotSpec
		{	readonly Func<Deflection, Deflection> mkAbsDeflection;
			readonly QuantifiedValueDeflection setpoint;
			readonly QuantifiedValueTime duration;
			readonly QuantifiedValueType<double> pid_p, pid_i, pid_d;

			internal static SpectroscopyPhaseDescriptor Desc => new SpectroscopyPhaseDescriptor("Pause", "keep", "sp");

			internal KeepSpSpec(Func<Deflection, Deflection> mkAbsDeflection) : base("Keep Setpoint")
			{	this.mkAbsDeflection = mkAbsDeflection;

				setpoint   = new QuantifiedValueDeflection("Setpoint", new Deflection(0.02, false));
				duration   = new QuantifiedValueTime("Duration", Time.FromSeconds(10));
				pid_p      = new QuantifiedValueType<double>("P", -0.001);
				pid_i      = new QuantifiedValueType<double>("I", -0.0005);
				pid_d      = new QuantifiedValueType<double>("D", 0d);
			}

			/// <summary>
			/// Gives the text of the setpoint as entered, before mkAbsDeflection converts it.
			/// </summary>
			internal string GetSetPoint() => setpoint.QuantifiedValue.ToString();

			public override IEnumerable<QuantifiedValue> Settings => [setpoint, duration, pid_p, pid_i, pid_d];


			/// <summary>
			/// The new instance starts with default values, which are then overwritten one by one;
			/// the conversion function is shared rather than copied, and missing user settings stay
			/// null.
			/// </summary>
			public override ISpectroscopyPhase Copy()
			{	KeepSpSpec clone = new KeepSpSpec(mkAbsDeflection);
				clone.setpoint.QuantifiedValue = setpoint.QuantifiedValue;
				clone.duration.QuantifiedValue = duration.QuantifiedValue;
				clone.pid_p   .QuantifiedValue = pid_p   .QuantifiedValue;
				clone.pid_i   .QuantifiedValue = pid_i   .QuantifiedValue;
				clone.pid_d   .QuantifiedValue = pid_d   .QuantifiedValue;

				clone.UserSettings = UserSettings?.Duplicate();

				return clone;
			}

			/**
			 * The generated script will engage in feedback-controlled phases, until a quota of "phase duration" is drained.
			 */
			public override string ToScript() => BotScriptingHelper.KeepSp
			(	mkAbsDeflection(setpoint.QuantifiedValue).ToVolts()
			,	pid_p.QuantifiedValue, pid_i.QuantifiedValue, pid_d.QuantifiedValue
			,TimeTrigger(duration.QuantifiedValue), RetractOnSignalTrigger());
		}

		/// <summary>
		/// Approaches until the deflection reaches the setpoint; minPos is fixed when the phase is
		/// built and is not among the Settings, so users cannot edit it, and copies carry it
		/// unchanged.
		/// </summary>
		internal class ToSpSpec : BotSpec
		{	readonly Length minPos;
			readonly QuantifiedValueDeflection setpoint;
			readonly QuantifiedValueVelocity speed;
			readonly Func<Deflection, Deflection> mkAbsDeflection;

			internal static SpectroscopyPhaseDescriptor Desc => new SpectroscopyPhaseDescriptor("Approach", "to", "sp");


			internal ToSpSpec(Length minPos, Func<Deflection, Deflection> mkAbsDeflection) : base("To Setpoint")
			{	this.minPos = minPos;
				this.mkAbsDeflection = mkAbsDeflection;
				setpoint = new QuantifiedValueDeflection("Setpoint", Bot.DefaultSetpoint);
				speed    = new QuantifiedValueVelocity("Speed", Velocity.FromDistance(Length.FromMicrometer(1)));
			}

			/// <summary>
			/// Returns the setting object itself, so changes made through it alter this phase.
			/// </summary>
			internal QuantifiedValueDeflection GetSetPoint() => setpoint;

			public override IEnumerable<QuantifiedValue> Settings => [setpoint, speed];


			public override ISpectroscopyPhase Copy()
			{	ToSpSpec clone = new ToSpSpec(minPos, mkAbsDeflection);
				clone.setpoint.QuantifiedValue = setpoint.QuantifiedValue;
				clone.speed.QuantifiedValue = speed.QuantifiedValue;
				clone.UserSettings = UserSettings?.Duplicate();
				return clone;
			}

			/**
			 * The generated script will approach at the specified speed towards the lower end of the range
			 * until the deflection-setpoint is reached, then stop and, if necessary, retract.
			 */
			public override string ToScript()
			{	double setpointVolts = mkAbsDeflection(setpoint.QuantifiedValue).ToVolts();
				// The move targets the lower end of the range; the deflection limit trigger at the
				// converted setpoint voltage is what ends it earlier.
				return BotScriptingHelper.LinAbs(minPos, speed.QuantifiedValue, LimitTrigger(setpointVolts, LimitTriggerSignals.Deflection), RetractOnSignalTrigger());
			}
		}

		/// <summary>
		/// Moves by a relative z distance; the parameterless constructor gives a 20 µm delta and a
		/// speed built from 1 µm.
		/// </summary>
		internal class RelPosSpec : BotSpec
		{	readonly QuantifiedValueLength delta;
			readonly QuantifiedValueVelocity speed;

			internal static SpectroscopyPhaseDescriptor Desc => new SpectroscopyPhaseDescriptor("Rel Pos", "", "dz");


			internal RelPosSpec(Length delta, Velocity speed) : base("Move Distance")
			{	this.delta = new QuantifiedValueLength("Delta", delta);
				this.speed = new QuantifiedValueVelocity("Speed", speed);
			}

			internal RelPosSpec() : this(Length.FromMicrometer(20), Velocity.FromDistance(Length.FromMicrometer(1))) {}

			internal QuantifiedValueLength GetDelta() => delta;

			public override IEnumerable<QuantifiedValue> Settings => [delta, speed];


			/// <summary>
			/// Built with the defaults first, then the current delta and speed replace them.
			/// </summary>
			public override ISpectroscopyPhase Copy()
			{	RelPosSpec clone = new RelPosSpec();
				clone.delta.QuantifiedValue = delta.QuantifiedValue;
				clone.speed.QuantifiedValue = speed.QuantifiedValue;

				clone.UserSettings = UserSettings?.Duplicate();

				return clone;
			}

			/**
			 * The generated script will first move by the z-delta amount, then if necessary - retract.
			 */
			public override string ToScript() => BotScriptingHelper.LinRel(delta.QuantifiedValue, speed.QuantifiedValue, RetractOnSignalTrigger());
		}

		/// <summary>
		/// Moves to an absolute z position, by default zero; its default speed is built from 1 mm,
		/// a thousand times the 1 µm used by the other moving phases.
		/// </summary>
		internal class AbsPosSpec : BotSpec
		{	readonly QuantifiedValueLength targetPos;
			readonly QuantifiedValueVelocity speed;

			internal static SpectroscopyPhaseDescriptor Desc => new SpectroscopyPhaseDescriptor("Abs Pos", "to", "z");


			internal AbsPosSpec() : base("To Position")
			{	targetPos = new QuantifiedValueLength("Target Position", Length.Zero);
				speed     = new QuantifiedValueVelocity("Speed", Velocity.FromDistance(Length.FromMillimeter(1)));
			}

			internal QuantifiedValueLength GetTargetPos() => targetPos;

			public override IEnumerable<QuantifiedValue> Settings => [targetPos, speed];


			/// <summary>
			/// Starts from the defaults and copies the target and speed, with user settings
			/// duplicated only when present.
			/// </summary>
			public override ISpectroscopyPhase Copy()
			{	AbsPosSpec clone = new AbsPosSpec();
				clone.targetPos.QuantifiedValue = targetPos.QuantifiedValue;
				clone.speed.QuantifiedValue = speed.QuantifiedValue;

				clone.UserSettings = UserSettings?.Duplicate();

				return clone;
			}

			/**
			 * The generated script will move to the target position, then if necessary - retract.
			 */
			public override string ToScript() => BotScriptingHelper.LinAbs(targetPos.QuantifiedValue, speed.QuantifiedValue, RetractOnSignalTrigger());
		}

		/// <summary>
		/// Pauses in place for a duration that defaults to 5 seconds; the script ends the pause
		/// through a time trigger.
		/// </summary>
		internal class KeepPosSpec : BotSpec
		{	readonly QuantifiedValueTime time;

			internal static SpectroscopyPhaseDescriptor Desc => new SpectroscopyPhaseDescriptor("Pause", "keep", "z");


			internal KeepPosSpec() : base("Keep Position")
			{	time = new QuantifiedValueTime("Duration", Time.FromSeconds(5));
			}

			/// <summary>
			/// Returns the duration as display text rather than as a value.
			/// </summary>
			internal string GetDuration() => time.QuantifiedValue.ToString();

			public override IEnumerable<QuantifiedValue> Settings => [time];


			/// <summary>
			/// Copies the duration onto a default instance and duplicates any user settings.
			/// </summary>
			public override ISpectroscopyPhase Copy()
			{	KeepPosSpec clone = new KeepPosSpec();
				clone.time.QuantifiedValue = time.QuantifiedValue;
				clone.UserSettings = UserSettings?.Duplicate();
				return clone;
			}

			/**
			 * The generated script will invoke a "pause" command that will last the duration of this phase.
			 */
			public override string ToScript() => BotScriptingHelper.KeepPos(BotScriptingHelper.TimeTrigger(time.QuantifiedValue), RetractOnSignalTrigger());
		}

		/// <summary>
		/// Common base for every phase here: Name is set from the constructor but stays writable,
		/// and UserSettings remains null until assigned, which is why each Copy duplicates it with
		/// a null check.
		/// </summary>
		internal abstract class BotSpec : ISpectroscopyPhase
		{	public abstract IEnumerable<QuantifiedValue> Settings {get;}

			public abstract string ToScript();

			public abstract ISpectroscopyPhase Copy();

			public string Name {get; set;}

			public IEditorList<QuantifiedValue> UserSettings {get; set;}

			internal BotSpec(string name) => Name = name;
		}
	}
}
