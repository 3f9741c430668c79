using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Dapper;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using PelviLin.CronJob;
using Pelvilin.AltaLin;
using Newtonsoft.Json;
using OnlineBase;
using SharedWorkspace.Models;
using StorageBase.Db.Action;
using StorageBase.Db.Model;

namespace SharedWorkspace.Controllers
{
    //
    // MV - Items wrapper used in payment controller to view customers that needs to be moved masterviews
    public class MVItem
    {
        public string OldId { get; set; }
        public string NewId { get; set; }
        public string ExternalId { get; set; }
    }

    public class MVItem1
    {
        public string FileId { get; set; }
        public string StorageId { get; set; }
    }

    //
    // PaymenelWrapper wrapper used in payment controller to display payments
    public class PaymentWrapper
    {
        /// <summary>
        /// With no payments, CreateDate stays MaxValue and ExpireDate MinValue; read those as "no
        /// date", not as real dates.
        /// </summary>
        public PaymentWrapper()
        {
            RefundCustomer = false;
            PaymentList = new List<Payment>();
            CreateDate = DateTime.MaxValue;
            StillActive = false;
            ExpireDate = DateTime.MinValue;
            // LastLogin and Users are not set here and stay null until filled.
            CustomerEmail = null;
        }

        //
        // List of payments belonging to the user 
        public List<Payment> PaymentList { get; set; }

        //
        // Refund flag
        public bool RefundCustomer { get; set; }
        public string CustomerEmail { get; set; }

        //
        // loopthrough the payment list and look for the user fist payment
        public DateTime CreateDate { get; set; }

        //
        // last payment - renewel date
        public DateTime ExpireDate { get; set; }

        //
        // is active flag - derived from expiredate and RenewedDate
        //   if expiredate is less then now => false else true
        public bool StillActive { get; set; }

        //
        // Combine the logindate on all users to get the users last login
        public DateTime? LastLogin { get; set; }

        //
        // List all users connected to the payment list
        public List<DbUser> Users { get; set; }
    }

    //
    // PaymentYear is the wrapper used in PaymentController to display the payments made in a specific year
    //   this class is build on retreiving all customer payments within a year
    public class PaymentYear
    {

        public PaymentYear()
        {
            // Every counter starts at zero so a year with no customers reports zeros throughout.
            NeverActivated = ExpireCustomers = TotalCustomers = RefundCustomers = NormalCustomers = StillActiveCustomers = ShouldRenew = HasRenewed = 0;
        }

        //
        // Total Customers
        public int TotalCustomers { get; set; }

        //
        // normal customers
        public int NormalCustomers { get; set; }

        public int RefundCustomers { get; set; }

        public int StillActiveCustomers { get; set; }

        //
        // Customers that needs to renew their license
        public int ShouldRenew { get; set; }

        //
        // customers that has renewed 
        public int HasRenewed { get; set; }

        //
        // Existing and still active customers
        public int ExpireCustomers { get; set; }

        //
        // License doesn't have a user connection - the contract has never been activated
        public int NeverActivated { get; set; }


    }
}
