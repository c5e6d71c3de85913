// Stands in for the PELLANOR plugin's PIDController (Common.Utility): a PID controller with a clamped output and
// integral (no wind-up), derivative on the measurement.
using UnityEngine;

namespace PELLANOR.Common.Utility
{
    public class PIDController
    {
        private readonly float _kp, _ki, _kd, _outputMin, _outputMax;
        private float _processVariable, _lastProcessVariable, _integral;

        public PIDController(float kp, float ki, float kd, float outputMin, float outputMax)
        {
            _kp = kp;
            _ki = ki;
            _kd = kd;
            _outputMin = outputMin;
            _outputMax = outputMax;
        }

        /// <summary>The measured value.</summary>
        public float ProcessVariable
        {
            get => _processVariable;
            set
            {
                _lastProcessVariable = _processVariable;
                _processVariable = value;
            }
        }

        /// <summary>The wanted value.</summary>
        public float SetPoint { get; set; }

        /// <summary>The controller's output after dt seconds.</summary>
        public float ControlVariable(float dt)
        {
            float error = SetPoint - _processVariable;
            _integral = Mathf.Clamp(_integral + _ki * error * dt, _outputMin, _outputMax);
            float derivative = dt > 0f ? (_processVariable - _lastProcessVariable) / dt : 0f;
            return Mathf.Clamp(_kp * error + _integral - _kd * derivative, _outputMin, _outputMax);
        }
    }
}
