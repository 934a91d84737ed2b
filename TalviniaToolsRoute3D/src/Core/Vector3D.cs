// The compass math's vector is the geometry core's Vec3 under the name this part uses.
global using Vector3D = Talvinia.AvoidMepClash.Core.Vec3;
