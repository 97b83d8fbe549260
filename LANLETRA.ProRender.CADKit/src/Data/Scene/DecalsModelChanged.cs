namespace LANLETRA.ProRender.CADKit.Data.Scene
{
    /// <summary>
    /// Published by DecalsModel when its list of decal models changes. At most one of the three is
    /// set; none set means the whole list was rebuilt.
    /// </summary>
    public class DecalsModelChanged
    {
        public DecalModel AddedDecal { get; }

        public DecalModel RemovedDecal { get; }

        public bool Reordered { get; }

        public DecalsModelChanged(DecalModel addedDecal, DecalModel removedDecal, bool reordered)
        {
            AddedDecal = addedDecal;
            RemovedDecal = removedDecal;
            Reordered = reordered;
        }
    }
}
