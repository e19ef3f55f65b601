namespace Gml.Launcher.Core.Services;

/// <summary>
/// One joint of the skin figure: rotation in radians (pitch about X, yaw about Y, roll about Z),
/// a shift in model units, and a bend of its lower half about an axis at angle BendAxis in the XZ
/// plane. The default pose is the rest position.
/// </summary>
public readonly record struct JointPose(
    double Pitch = 0, double Yaw = 0, double Roll = 0,
    double X = 0, double Y = 0, double Z = 0,
    double Bend = 0, double BendAxis = 0);

/// <summary>The pose of the whole figure, joint by joint.</summary>
public readonly record struct SkinPose(
    JointPose Torso, JointPose Head, JointPose RightArm, JointPose LeftArm, JointPose RightLeg, JointPose LeftLeg);
