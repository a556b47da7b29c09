namespace ParticlePlayground {
    /// <summary>
    /// Particle Playground option enums. The member order is part of the stored value, so append
    /// rather than reorder.
    /// </summary>
    public enum BRUSHDETAILC {
        Perfect,
        High,
        Medium,
        Low,
    }

    public enum COLLISIONTYPEC {
        Physics3D,
        Physics2D,
    }

    public enum COLORSOURCEC {
        Source,
        LifetimeColor,
        LifetimeColors,
    }

    public enum EVENTBROADCASTC {
        Target,
        EventListeners,
        Both,
    }

    public enum EVENTINHERITANCEC {
        User,
        Particle,
        Source,
    }

    public enum EVENTTYPEC {
        Birth,
        Death,
        Collision,
        Time,
    }

    public enum INDIVIDUALTRANSITIONTYPEC {
        Inherit,
        Linear,
        EaseIn,
        EaseOut,
    }

    public enum LERPTYPEC {
        PositionColor,
        Position,
        Color,
    }

    public enum MANIPULATORPROPERTYTRANSITIONC {
        None,
        Lerp,
        Linear,
    }

    public enum MANIPULATORPROPERTYTYPEC {
        None,
        Color,
        Velocity,
        AdditiveVelocity,
        Size,
        Target,
        Death,
        Attractor,
        Gravitational,
        Repellent,
        LifetimeColor,
        Vortex,
        MeshTarget,
        SkinnedMeshTarget,
        Turbulence,
    }

    public enum MANIPULATORSHAPEC {
        Sphere,
        Box,
    }

    public enum MANIPULATORTYPEC {
        None,
        Attractor,
        AttractorGravitational,
        Repellent,
        Property,
        Combined,
        Vortex,
    }

    public enum OVERFLOWMODEC {
        SourceTransform,
        World,
        SourcePoint,
    }

    /// <summary>
    /// Handler for particle events such as birth, death, collision and time.
    /// </summary>
    public delegate void OnPlaygroundParticle(PlaygroundEventParticle particle);

    public enum PIXELMODEC {
        Bilinear,
        Pixel32,
    }

    /// <summary>
    /// Nine anchor origins in row order, top to bottom.
    /// </summary>
    public enum PLAYGROUNDORIGINC {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight,
    }

    public enum SORTINGC {
        Scrambled,
        ScrambledLinear,
        Burst,
        Linear,
        Reversed,
        NearestNeighbor,
        NearestNeighborReversed,
        Custom,
    }

    public enum SOURCEC {
        State,
        Transform,
        WorldObject,
        SkinnedWorldObject,
        Script,
        Paint,
        Projection,
    }

    public enum TARGETSORTINGC {
        Scrambled,
        Linear,
        Reversed,
    }

    public enum TRANSITIONTYPEC {
        Linear,
        EaseIn,
        EaseOut,
    }

    public enum TURBULENCETYPE {
        None,
        Simplex,
        Perlin,
    }

    public enum VALUEMETHOD {
        Constant,
        RandomBetweenTwoValues,
    }

    public enum VELOCITYBENDINGTYPEC {
        SourcePosition,
        ParticleDeltaPosition,
    }
}
