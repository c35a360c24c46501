/*
 * Serializable station record passed through the station contracts, with in-place copying and
 * shallow cloning.
 */
namespace SolbeVex.Common.WCF.StationManager
{
    using System;

    [Serializable]
    public class StationModel : ICloneable
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Password { get; set; }

        public bool Enabled { get; set; }

        public bool Active { get; set; }

        /// <summary>
        /// Overwrites every property from model, and a null model throws.
        /// </summary>
        public void CopyFrom(StationModel model)
        {
            Id = model.Id;
            Name = model.Name;
            Password = model.Password;
            Enabled = model.Enabled;
            Active = model.Active;
        }

        #region ICloneable Members

        object ICloneable.Clone()
        {
            return Clone();
        }

        public StationModel Clone()
        {
            // MemberwiseClone makes a shallow copy, but every member is an int, bool or immutable
            // string, so the clone stands apart.
            return MemberwiseClone() as StationModel;
        }

        #endregion
    }
}
