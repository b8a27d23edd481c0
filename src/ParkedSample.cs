namespace ValheimAviation
{
    /// <summary>
    /// One parked-attitude sample for AviationParkedTiltMonitor: the pose (roll positive with the
    /// right wing raised, pitch positive nose up, tilt of the up axis from world up), position,
    /// motion and ground support at a point on the parked clock.
    /// </summary>
    internal struct ParkedSample
    {
        public double Time;
        public float RollDeg;
        public float PitchDeg;
        public float TiltDeg;
        public float X;
        public float Y;
        public float Z;
        public float LinearSpeed;
        public float AngularSpeed;
        public float GroundFraction;
        public bool Piloted;
    }

    /// <summary>Which deviation from the settled baseline raised a parked-tilt report.</summary>
    internal enum ParkedTiltKind
    {
        Roll,
        Pitch,
        UpTilt
    }
}
