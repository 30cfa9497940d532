/*
 * Holds a parent's account record as public fields: login data, contact details, alert
 * preferences, signup and login times, and billing identifiers. The accountType field is a plain
 * string, so the nested AccountType enum is not tied to any field here.
 */
using System;

namespace JalviDexWebsite
{
    public class ParentAccount
    {
        public enum AccountType
        {
            Parent = 0,
            Child = 1
        }

        public ParentAccount()
        {

        }

        public DateTime signupTime;
        public DateTime accountCreateDate;
        public DateTime currentLoginDate;
        public DateTime lastLoginDate { get; set; }
        public string original_plan_name;

        public string id;
        public string hashedPassword;
        public string imagePath;
        public string email;
        public string phoneNumber;
        public string accountType;
        public string instantMsgUsername;
        public string fullName;
        public string zipCode;
        public bool wantsTextMessageAlerts;
        public bool wantsEmailAlerts;
        public string confirmation_code;
        /// <summary>
        /// The three billing ids start null until a customer, plan or subscription is recorded.
        /// </summary>
        public string stripeCustomerId = null;
        public string stripePlanId = null;
        public string stripeSubscriptionId = null;

    }
}
