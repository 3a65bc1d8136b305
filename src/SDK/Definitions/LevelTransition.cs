/*
 * Describes a move to a target level over a duration in milliseconds, with an optional known
 * starting value, as an entity data type fixed at construction.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// Representation level transition
    /// </summary>
    [EntityDataType(Id = "crestron:LevelTransition")]
    public class LevelTransition
    {
        /// <summary>
        /// Initializes a new instance of LevelTransition class using the provided parameters.
        /// </summary>
        /// <param name="target">Target value of the transition. If "crestron:receive scale" is not equal to 1, then this value must be scaled by the current value of "crestron:receive scale"</param>
        /// <param name="duration">Duration of the transition in milliseconds</param>
        /// <param name="start">Starting value of the transition, if explicit starting point is known. If "crestron:receive scale" is not equal to 1, then the optional value provided must be scaled by the current value of "crestron:receive scale</param>
        public LevelTransition(double target, long duration, double? start)
        {
            // No scaling happens here: target and start are stored exactly as passed, so any
            // receive scale must already be applied by the caller. A null start means no starting
            // point is given, and duration is stored without a range check.
            Target = target;
            Duration = duration;
            Start = start;
        }

        /// <summary>
        /// Gets Target value of the transition. If "crestron:receive scale" is not equal to 1, then this value must be scaled by the current value of "crestron:receive scale"
        /// </summary>
        [EntityProperty]
        public double Target { get; private set; }

        /// <summary>
        /// Gets Duration of the transition in milliseconds
        /// </summary>
        [EntityProperty]
        public long Duration { get; private set; }

        /// <summary>
        /// Gets Starting value of the transition, if explicit starting point is known. If "crestron:receive scale" is not equal to 1, then the optional value provided must be scaled by the current value of "crestron:receive scale"
        /// </summary>
        [EntityProperty]
        public double? Start { get; private set; }
    }
}
