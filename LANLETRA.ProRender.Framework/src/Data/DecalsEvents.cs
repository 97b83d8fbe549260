/*
 * Message types that say a decal set, a single decal, or a decal's targets have changed, each
 * carrying the changed object. The targets message can also name the body and face that were just
 * added.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public class DecalsDataChanged
    {
        public DecalsData DecalsData { get; }

        public DecalsDataChanged(DecalsData decalsData)
        {
            DecalsData = decalsData;
        }
    }

    public class DecalDataChanged
    {
        public DecalData DecalData { get; }

        public DecalDataChanged(DecalData decalData)
        {
            DecalData = decalData;
        }
    }

    public class DecalDataTargetsChanged
    {
        public DecalData DecalData { get; }

        public string AddedBodyId { get; private set; }

        public int AddedFaceId { get; private set; }

        /// <summary>
        /// The defaults, a null body id and a face id of -1, leave the added body and face
        /// unspecified.
        /// </summary>
        public DecalDataTargetsChanged(DecalData decalData, string addedBodyId = null, int addedFaceId = -1)
        {
            DecalData = decalData;
            AddedBodyId = addedBodyId;
            AddedFaceId = addedFaceId;
        }
    }
}
