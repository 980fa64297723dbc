using KRPC.Service.Attributes;
using KRPC.SpaceCenter.Services;

namespace KRPC.Drawing
{
    /// <summary>
    /// A drawing of a path that is described in terms of a reference frame.
    /// </summary>
    /// <typeparam name="T">The type of the path drawing.</typeparam>
    public abstract class FramedPath<T> : Path<T>
    {
        /// <summary>
        /// A path is only drawn while its reference frame can be drawn. Subclasses convert their
        /// points out of ReferenceFrame into world space.
        /// </summary>
        protected override bool CanBeDrawn {
            get { return CanBeDrawnIn (ReferenceFrame); }
        }
        
        /// <summary>
        /// The reference frame that the path is described in.
        /// </summary>
        [KRPCProperty]
        public ReferenceFrame ReferenceFrame { get; set; }
    }
}
