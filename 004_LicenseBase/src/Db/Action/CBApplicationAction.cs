/*
 * Lazily loads one CB application record, chosen by the string or int id passed at construction,
 * through LicenseContext.Current. The other methods then use that record to find its upgrade or
 * its linked Application.
 */
using System;
using LicenseBase.Db.Model;

namespace LicenseBase.Db.Action
{
    public class CBApplicationAction
    {
        private readonly string _idstring;
        private readonly int _id;

        private LicenseBase.Db.Model.CBApplication _cbapplication;

        public CBApplication CBApplication
        {
            get
            {
                // The record is cached after a successful load, but a null result is not, so each
                // access repeats the lookup.
                if (this._cbapplication == null)
                {
                    // The string id wins when set; the int constructor leaves it null.
                    if (this._idstring != null)
                    {
                        this._cbapplication = LicenseContext.Current.GetCBApplicationByIdString(this._idstring);
                    }
                    else
                    {
                        this._cbapplication = LicenseContext.Current.GetCBApplicationById(this._id);
                    }
                }
                return this._cbapplication;
            }
        }


        public CBApplicationAction(string idstring)
        {
            _idstring = idstring;
        }

        public CBApplicationAction(int id)
        {
            _id = id;
        }

        public CBApplication GetUpgradeFor()
        {
            // Unlike GetApplication, this does not check for a missing record before reading Id.
            return LicenseContext.Current.GetUpgradedApplication(CBApplication.Id);
        }

        public Application GetApplication()
        {
            if (this.CBApplication == null)
            {
                return null;
            }

            return LicenseContext.Current.GetApplication(CBApplication.AppId);
        }
    }
}
