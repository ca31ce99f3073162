/*
 * Keeps a native render list in step with a tree of graphics objects. The constructor does an
 * initial update and subscribes to the global graphics event. The handler only records what
 * changed: a flag for a full rebuild, or the object in one of several pending sets. Update then
 * pushes the changes between BeginUpdate and EndUpdate, either by walking the whole tree again or
 * by replacing single transforms, shapes, bounds and flags. It then clears the pending sets. Both
 * the handler and Update lock on the instance, so changes seen while Update runs wait for the next
 * call.
 */
using System;
using System.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
    internal class GfxStationModel : GfxModelBase, IApiGfxStationModel, IApiGfxModel
    {
        /// <summary>
        /// Clears every cached set and map after the base dispose and unsubscribes, so no later
        /// event can put objects back into the cleared sets.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _objectMap.Clear();
            _updateTransforms.Clear();
            _updateShapes.Clear();
            _updateBoundingBoxes.Clear();
            _updateRenderFlags.Clear();
            _renderStateObjects.Clear();

            GfxEvents.GfxEvent -= GfxEvents_GfxEvent;
        }

        /// <summary>
        /// True until the first full rebuild ends; only that rebuild scans part entities for render
        /// states.
        /// </summary>
        private bool _firstUpdate;
        /// <summary>
        /// Set when the tree must be walked again; once set, most incoming changes are dropped
        /// because the rebuild rereads them.
        /// </summary>
        private bool _fullUpdate;

        private bool _updateRenderStates;

        /// <summary>
        /// Maps graphics ids to their objects; rebuilt only on a full update, so it reflects the
        /// tree as of the last rebuild.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, IGfxObject> _objectMap = new System.Collections.Generic.Dictionary<int, IGfxObject>();
        /// <summary>
        /// Pending sets hold each object once, however many events it raised between two updates.
        /// </summary>
        private System.Collections.Generic.HashSet<IGfxObject> _updateTransforms = new System.Collections.Generic.HashSet<IGfxObject>();
        private System.Collections.Generic.HashSet<IGfxObject> _updateShapes = new System.Collections.Generic.HashSet<IGfxObject>();
        private System.Collections.Generic.HashSet<IGfxObject> _updateBoundingBoxes = new System.Collections.Generic.HashSet<IGfxObject>();
        private System.Collections.Generic.HashSet<IGfxObject> _updateRenderFlags = new System.Collections.Generic.HashSet<IGfxObject>();
        /// <summary>
        /// Objects whose render states are written by PutRenderStates; unlike the pending sets it
        /// persists across updates and is kept up by events.
        /// </summary>
        private System.Collections.Generic.HashSet<IGfxObject> _renderStateObjects = new System.Collections.Generic.HashSet<IGfxObject>();

        /// <summary>
        /// Both flags start true, so the first Update call walks the whole tree and also collects
        /// render states from part entities.
        /// </summary>
        internal GfxStationModel(IGfxObject root)
            : base(root, true)
        {
            _firstUpdate = true;
            _fullUpdate = true;

            GfxUpdater.InitialUpdate(root, this);

            GfxEvents.GfxEvent += GfxEvents_GfxEvent;
        }

        /// <summary>
        /// Passing full forces a rebuild even if no event asked for one; with nothing pending, the
        /// call returns without touching the render list.
        /// </summary>
        public override void Update(bool full)
        {
            lock (this)
            {
                if (full)
                {
                    _fullUpdate = true;
                }
                if (!_fullUpdate && !_updateRenderStates
                    && _updateTransforms.Count == 0 && _updateShapes.Count == 0
                    && _updateBoundingBoxes.Count == 0 && _updateRenderFlags.Count == 0) return;

                GfxUpdater.NeedRedraw = true;
                GfxUpdater.NeedCheckCollisions |= _fullUpdate || _updateTransforms.Count > 0 || _updateShapes.Count > 0;

                // Only a full rebuild, a moved object or a changed shape can change what collides,
                // so collision checks are not asked for bounds, flag and render-state-only updates.
                // A check asked for earlier, by this or another model, stays asked for.
                BeginUpdate(_fullUpdate);

                if (_fullUpdate)
                {
                    // Keeps only station parts that still belong to a project, because the
                    // traversal re-adds every tree object with render states but only rescans part
                    // entities on the first update.
                    _renderStateObjects.RemoveWhere(obj =>
                        obj.Gfx.ShapeType != GfxShapeType.StationPart || ((ABB.Robotics.RobotStudio.ProjectObject)obj).ContainingProject == null);
                    _objectMap.Clear();

                    // The map is cleared just before this, so the traversal refills it with the
                    // current tree only.
                    TraverseGfxTree(RootObject as IGfxObject);
                    PutRenderStates();

                    // If a ReplaceShape below fails, _fullUpdate stays true after the clears at
                    // the end, so the next Update does a full rebuild.
                    _fullUpdate = false;
                    _firstUpdate = false;
                }
                else
                {
                    // A set, so a part's bones are recomputed once even when several moved
                    // components return the same skin part.
                    System.Collections.Generic.HashSet<Part> skinParts = new System.Collections.Generic.HashSet<Part>();
                    foreach (IGfxObject obj in _updateTransforms)
                    {
                        // Objects without a spatial matrix push nothing; the spatial ones below get
                        // their own SpatialMatrixChanged.
                        if (obj.Gfx.SpatialMatrix.HasValue)
                            ReplaceTransform(obj.Gfx.GfxId, obj.Gfx.SpatialMatrix.Value);

                        GraphicComponent gc = obj as GraphicComponent;
                        if (gc != null)
                        {
                            foreach (Part part in gc.GetSkinParts())
                            {
                                skinParts.Add(part);
                            }
                        }
                    }
                    foreach (Part part in skinParts)
                    {
                        UpdateBoneMatrices(part);
                    }
                    foreach (IGfxObject obj in _updateShapes)
                    {
                        // A shape the render list cannot replace in place is handled by a full
                        // rebuild on the next Update; the other pending changes are still pushed
                        // now.
                        if (!ReplaceShape(obj.Gfx.GfxId, obj.Gfx.Shape))
                        {
                            _fullUpdate = true;
                        }
                    }
                    foreach (IGfxObject obj in _updateBoundingBoxes)
                    {
                        // Objects without a shape have no bounding box to push and are skipped.
                        if (obj.Gfx.Shape != null)
                        {
                            ReplaceBoundingBox(obj.Gfx.GfxId, obj.Gfx.Shape.GetBoundingBox(-1));
                        }
                    }
                    foreach (IGfxObject obj in _updateRenderFlags)
                    {
                        GfxRenderFlags flags = obj.Gfx.RenderFlags;
                        var projObj = obj as ABB.Robotics.RobotStudio.ProjectObject;
                        // The same hidden rule as in TraverseGfxTree, so flags pushed here match
                        // those from a full rebuild.
                        if (projObj != null && !projObj.TagVisible())
                        {
                            flags |= GfxRenderFlags.HiddenInGraphics;
                        }
                        ReplaceRenderFlags(obj.Gfx.GfxId, flags);
                    }
                    if (_updateRenderStates)
                    {
                        PutRenderStates();
                    }
                }

                EndUpdate();

                // After a full rebuild these pending entries are already covered by the traversal,
                // so they are dropped as well.
                _updateTransforms.Clear();
                _updateShapes.Clear();
                _updateBoundingBoxes.Clear();
                _updateRenderFlags.Clear();
                _updateRenderStates = false;
            }
        }

        /// <summary>
        /// Depth-first walk that writes the object's transform, shape and flags to the render list.
        /// A push before the children and a matching pop after the attachments keep the transform
        /// scoped to this subtree. Each shape is added under every matrix pushed above it.
        /// </summary>
        private void TraverseGfxTree(IGfxObject obj)
        {
            var projObj = obj as ABB.Robotics.RobotStudio.ProjectObject;
            var gfxData = obj.Gfx;

            int gfxId = gfxData.GfxId;
            _objectMap[gfxId] = obj;
            GfxRenderFlags flags = gfxData.RenderFlags;
            // An object whose tag is not visible gets HiddenInGraphics added to its own flags; its
            // children are not forced hidden by this.
            if (projObj != null && !projObj.TagVisible())
            {
                flags |= GfxRenderFlags.HiddenInGraphics;
            }
            Matrix4? spatialMatrix = gfxData.SpatialMatrix;
            if (spatialMatrix.HasValue)
            {
                AddPush(gfxId, flags, spatialMatrix.Value);
            }
            if (obj is Part)
            {
                UpdateBoneMatrices((Part)obj);
            }

            if (gfxData.GetRenderStates() != null)
            {
                _renderStateObjects.Add(obj);
            }
            if (gfxData.Shape != null)
            {
                // The flags, including any added hidden bit, go with the shape; objects without a
                // spatial matrix add shapes under the parent's transform.
                AddShape(gfxId, flags, gfxData.Shape, 1f);
            }
            foreach (IGfxObject child in gfxData.GetGfxChildren())
            {
                // Attached children are skipped here; objects listed as attachments are walked in
                // the loop below instead.
                if (!child.Gfx.IsAttached())
                {
                    TraverseGfxTree(child);
                }
            }
            // Part entities are not walked as tree nodes, so their render states are collected
            // here once; later changes reach the set only through RenderStateChanged events.
            if (_firstUpdate && obj is Part)
            {
                foreach (IGfxObject child in ((Part)obj).GetGfxEntities().Where(g => g.Gfx.GetRenderStates() != null))
                {
                    _renderStateObjects.Add(child);
                }
            }
            foreach (IGfxObject gfxAttachment in gfxData.GetGfxAttachments())
            {
                TraverseGfxTree(gfxAttachment);
            }

            // Pops only when a push was made above, keeping push and pop counts balanced.
            if (spatialMatrix.HasValue)
            {
                AddPop();
            }
        }

        /// <summary>
        /// Sorts one change into the pending state under the lock; change kinds not listed in the
        /// switch are ignored.
        /// </summary>
        private void GfxEvents_GfxEvent(IGfxObject gfxObject, GfxChange change, object oldValue)
        {
            // While a full rebuild is pending, only render-state changes are recorded, because the
            // rebuild keeps part-entity membership from this set rather than rereading it.
            if (_fullUpdate && change != GfxChange.RenderStateChanged) return;

            lock (this)
            {
                switch (change)
                {
                    // Changes to the tree, the shape id or attributes cannot be patched in place
                    // and request a full rebuild.
                    case GfxChange.StructureChanged:
                    case GfxChange.ShapeIdChanged:
                    case GfxChange.AttributesChanged:
                        _fullUpdate = true;
                        break;
                    case GfxChange.TransformChanged:
                    case GfxChange.SpatialMatrixChanged:
                        _updateTransforms.Add(gfxObject);
                        break;
                    case GfxChange.ShapeChanged:
                        _updateShapes.Add(gfxObject);
                        break;
                    case GfxChange.BoundingBoxChanged:
                        _updateBoundingBoxes.Add(gfxObject);
                        break;
                    case GfxChange.RenderFlagsChanged:
                        _updateRenderFlags.Add(gfxObject);
                        break;
                    // Membership follows whether the object currently has render states; a null
                    // list removes it, and all render states are rewritten on the next Update.
                    case GfxChange.RenderStateChanged:
                        if (gfxObject.Gfx.GetRenderStates() != null)
                        {
                            _renderStateObjects.Add(gfxObject);
                        }
                        else
                        {
                            _renderStateObjects.Remove(gfxObject);
                        }
                        _updateRenderStates = true;
                        break;
                    case GfxChange.AttachmentsChanged:
                        // Only attachment changes on the root cause a rebuild; the same change on
                        // any other object is ignored here.
                        if (gfxObject == RootObject)
                        {
                            _fullUpdate = true;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns null when the id is unknown since the last full rebuild or when the object is
        /// not a project object.
        /// </summary>
        public ABB.Robotics.RobotStudio.ProjectObject LookupObject(int gfxId)
        {
            _objectMap.TryGetValue(gfxId, out IGfxObject gfxObject);
            return gfxObject as ABB.Robotics.RobotStudio.ProjectObject;
        }

        /// <summary>
        /// For each bone i, stores inverse(part global) times bone global times inverse bind i, so
        /// the bone matrix is relative to the part. For example, with the part at identity and a
        /// bone whose global matrix is the inverse of its inverse bind matrix, the result is
        /// identity. Parts without a skeleton are left as they are.
        /// </summary>
        private void UpdateBoneMatrices(Part part)
        {
            var skeleton = part.GetSkeleton();
            if (skeleton != null)
            {
                Matrix4 worldToPart = ((GraphicComponent)part).Transform.GlobalMatrix;
                // InvertRigid assumes the part's global matrix is rotation plus translation only.
                worldToPart.InvertRigid();

                for (int i = 0; i < skeleton.Bones.Count; i++)
                {
                    Matrix4 boneMat = worldToPart * skeleton.Bones[i].Transform.GlobalMatrix * skeleton.InverseBindMatrices[i];
                    SetBoneTransform(((IGfxObject)part).Gfx.GfxId, i, boneMat);
                }
            }
        }

        /// <summary>
        /// Clears all render states in the write buffer and writes them again from the set, so each
        /// call replaces the previous list rather than adding to it.
        /// </summary>
        private void PutRenderStates()
        {
            GfxInterop.RenderList_ClearRenderStates(_writeBuf);
            foreach (IGfxObject gfxObject in _renderStateObjects)
            {
                var gfxData = gfxObject.Gfx;
                var renderStates = gfxData.GetRenderStates();
                if (renderStates != null)
                {
                    int gfxId = gfxData.GfxId;
                    int shapeId = -1;
                    // For a station part, the shape id is the object's own id and the graphics id
                    // becomes that of its shape object when one exists; otherwise shape id stays
                    // -1.
                    if (gfxData.ShapeType == GfxShapeType.StationPart)
                    {
                        shapeId = gfxData.GfxId;
                        IGfxObject shapeObj = gfxData.GetShapeObject();
                        if (shapeObj != null)
                        {
                            gfxId = shapeObj.Gfx.GfxId;
                        }
                    }
                    foreach (var renderState in renderStates)
                    {
                        GfxRenderStateType type;
                        IntPtr effect = IntPtr.Zero;
                        switch (renderState.Usage)
                        {
                            case GfxRenderStateUsage.Hide:
                                type = GfxRenderStateType.Hide;
                                break;
                            case GfxRenderStateUsage.Outline:
                                type = GfxRenderStateType.Outline;
                                effect = GfxInterop.Effect_CreateEffect(new GfxEffectData(renderState.Material));
                                break;
                            case GfxRenderStateUsage.Effect:
                                type = GfxRenderStateType.Effect;
                                effect = GfxInterop.Effect_CreateEffect(new GfxEffectData(renderState.Material));
                                break;
                            case GfxRenderStateUsage.HighlightAndOutline:
                                type = GfxRenderStateType.HighlightAndOutline;
                                effect = GfxInterop.Effect_CreateEffect(new GfxEffectData(renderState.Material));
                                break;
                            case GfxRenderStateUsage.Selection:
                                // A selection material with diffuse alpha below 240 is drawn as
                                // transparent: alpha 128 gives Transparent, while 240 or 255 gives
                                // Effect.
                                type = renderState.Material.Diffuse.A < 240 ? GfxRenderStateType.Transparent : GfxRenderStateType.Effect;
                                effect = GfxInterop.Effect_CreateEffect(new GfxEffectData(renderState.Material));
                                break;
                            case GfxRenderStateUsage.Context:
                            case GfxRenderStateUsage.Wire:
                                type = GfxRenderStateType.Highlight;
                                effect = GfxInterop.Effect_CreateEffect(new GfxEffectData(renderState.Material));
                                break;
                            // A custom state is sent as a clip plane through the second call with
                            // the plane vector and no effect; continue skips the common add below.
                            case GfxRenderStateUsage.Custom:
                                type = GfxRenderStateType.ClipPlane;
                                GfxInterop.RenderList_AddRenderState2(_writeBuf, gfxId, shapeId, (int)renderState.Usage, renderState.ViewId, type, new GfxVector4(renderState.Plane));
                                continue;
                            default:
                                // Any usage not handled above throws and stops the rebuild of
                                // render states.
                                throw new NotSupportedException();
                        }
                        GfxInterop.RenderList_AddRenderState(_writeBuf, gfxId, shapeId, (int)renderState.Usage, renderState.ViewId, type, effect);
                    }
                }
            }
        }

        /// <summary>
        /// Station parts are not supported and throw; otherwise returns null when the render list
        /// has no bounding box for the object's id.
        /// </summary>
        public BoundingBox? GetBoundingBox(IGfxObject gfxObject, bool global)
        {
            var gfxData = gfxObject.Gfx;
            if (gfxData.ShapeType == GfxShapeType.StationPart)
            {
                throw new NotSupportedException();
            }
            else
            {
                if (!GfxInterop.RenderList_GetBoundingBox(_renderList, gfxData.GfxId, global, out var bb))
                {
                    return null;
                }
                return bb.ToApi();
            }
        }

        /// <summary>
        /// Reads the transform from the render list, not from the object, so it returns null when
        /// the id is not found there.
        /// </summary>
        public Matrix4? GetGlobalTransform(IGfxObject gfxObj)
        {
            if (!GfxInterop.RenderList_GetTransform(_renderList, gfxObj.Gfx.GfxId, out var m))
            {
                return null;
            }
            return m.ToApi(true);
        }
    }
}
