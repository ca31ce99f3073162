/*
 * Wraps a reference-counted native render list and writes drawing commands into it in batches.
 * BeginUpdate gets a write buffer from the native list. The Add, Replace and SetBoneTransform
 * methods write into that buffer, and EndUpdate hands it back and clears it, so those calls belong
 * between a BeginUpdate and EndUpdate pair. GfxShapeModel fills its list once at construction with
 * a single shape under an identity transform, and later only rewrites the outline render states.
 */
using System;
using System.Collections.Generic;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
    class GfxRenderList : IDisposable
    {
        protected IntPtr _renderList;
        protected IntPtr _writeBuf;

        /// <summary>
        /// Creates a primary or secondary list and takes a reference of its own, which Dispose
        /// gives back before zeroing the handle.
        /// </summary>
        public GfxRenderList(bool primary)
        {
            _renderList = GfxInterop.RenderList_Create(primary ? GfxRenderListType.Primary : GfxRenderListType.Secondary);
            GfxInterop.RefCounted_AddRef(_renderList);
        }

        public virtual void Dispose()
        {
            GfxInterop.RefCounted_Release(_renderList);
            _renderList = IntPtr.Zero;
        }

        public IntPtr NativeRenderList { get { return _renderList; } }

        /// <summary>
        /// The returned write buffer is kept in _writeBuf until EndUpdate passes it back to the
        /// same list.
        /// </summary>
        public void BeginUpdate(bool full)
        {
            _writeBuf = GfxInterop.RenderList_BeginUpdate(_renderList, full);
        }

        public void EndUpdate()
        {
            GfxInterop.RenderList_EndUpdate(_renderList, _writeBuf);
            _writeBuf = IntPtr.Zero;
        }

        /// <summary>
        /// The matrix is converted to the native matrix type. GfxShapeModel pairs each AddPush with
        /// an AddPop around the shape commands that follow.
        /// </summary>
        public void AddPush(int gfxId, GfxRenderFlags flags, Matrix4 mat)
        {
            GfxInterop.RenderList_AddPush(_writeBuf, gfxId, flags, new GfxMatrix4(mat, true));
        }

        public void AddPop()
        {
            GfxInterop.RenderList_AddPop(_writeBuf);
        }

        public void AddShape(int gfxId, GfxRenderFlags flags, IGfxShape shape, float alphaFactor = 1.0f)
        {
            IntPtr nativeShape = shape.NativeShape;

            // A shape without a native handle adds nothing and raises no error.
            if (nativeShape == IntPtr.Zero)
                return;

            GfxInterop.RenderList_AddShape(_writeBuf, gfxId, flags, nativeShape, alphaFactor);
        }

        public void ReplaceTransform(int gfxId, Matrix4 mat)
        {
            GfxInterop.RenderList_ReplaceTransform(_writeBuf, gfxId, new GfxMatrix4(mat, true));
        }

        public bool ReplaceShape(int gfxId, IGfxShape shape)
        {
            // A null shape is sent as a zero handle, and the native bool result is returned
            // unchanged.
            return (GfxInterop.RenderList_ReplaceShape(_writeBuf, gfxId, shape != null ? shape.NativeShape : IntPtr.Zero));
        }

        public void ReplaceBoundingBox(int gfxId, BoundingBox box)
        {
            GfxInterop.RenderList_ReplaceBoundingBox(_writeBuf, gfxId, new GfxBoundingBox(box));
        }

        public void ReplaceRenderFlags(int gfxId, GfxRenderFlags flags)
        {
            GfxInterop.RenderList_ReplaceRenderFlags(_writeBuf, gfxId, flags);
        }

        public void SetBoneTransform(int gfxId, int boneIndex, Matrix4 mat)
        {
            GfxInterop.RenderList_SetBoneMatrix(_writeBuf, gfxId, boneIndex, new GfxMatrix4(mat, true));
        }
    }

    class GfxShapeModel : GfxModelBase, IApiGfxShapeModel
    {
        /// <summary>
        /// Fills the list once, in a full update: a push with id 0 and an identity transform, the
        /// shape at full alpha, then a pop.
        /// </summary>
        public GfxShapeModel(IGfxShape shape) : base(shape, true)
        {
            BeginUpdate(true);
            AddPush(0, GfxRenderFlags.None, Matrix4.Identity);
            AddShape(0, GfxRenderFlags.None, shape, 1.0f);
            AddPop();
            EndUpdate();
        }

        /// <summary>
        /// Runs a partial update that first clears all render states, then adds an outline state
        /// with a new white-material effect for each command id in selection. An empty selection
        /// therefore just removes the outlines.
        /// </summary>
        public void SetSelection(IEnumerable<int> selection)
        {
            BeginUpdate(false);
            GfxInterop.RenderList_ClearRenderStates(_writeBuf);

            foreach (int cmd in selection)
            {
                IntPtr effect = GfxInterop.Effect_CreateEffect(new GfxEffectData(new Material(System.Drawing.Color.White)));
                GfxInterop.RenderList_AddRenderState(_writeBuf, 0, cmd, 0, 0, GfxRenderStateType.Outline, effect);
            }

            EndUpdate();
        }

        /// <summary>
        /// The render list is fixed at construction, so there is nothing to refresh here.
        /// </summary>
        public override void Update(bool force)
        {
            // Do nothing
        }
    }
}
