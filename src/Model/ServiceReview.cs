/*
 * Builds the invitation settings for one of four template short names: the template id, one tag
 * and, for the two new-customer templates, a send time some days ahead. Names are matched exactly
 * and case-sensitively. A name that matches no branch leaves TemplateId null and Tags empty.
 */
using System;
using System.Collections.Generic;

namespace DorriZa.Model
{
    class ServiceReview
    {
        public ServiceReview(String template)
        {
            this.RedirectUri = "http://trustpilot.com";
            this.Tags = new List<string>();

            // The template must not be null, because Equals is called on it.
            if (template.Equals("NyKundeEl"))
            {
                this.TemplateId = "58f9b9c7063ea20a0cb10c5f";
                // The time comes from the local clock at construction. For example, a run at noon
                // on the 1st gives noon on the 6th.
                this.PreferredSendTime = DateTime.Now.AddDays(5);
                this.Tags.Add("El");
            }
            if (template.Equals("NyKundeFiber"))
            {
                this.TemplateId = "5ddcfca6dcec84000128e9fd";
                this.PreferredSendTime = DateTime.Now.AddDays(14);
                this.Tags.Add("Fiber");
            }
            if (template.Equals("HenvendelseEl"))
            {
                // Both inquiry templates share one id and differ only by tag. They set no send
                // time, so PreferredSendTime keeps default(DateTime), which is not nullable and is
                // still serialized.
                this.TemplateId = "62133ee4f9fe7e09e87cad80";
                this.Tags.Add("El");
            }
            if (template.Equals("HenvendelseFiber"))
            {
                this.TemplateId = "62133ee4f9fe7e09e87cad80";
                this.Tags.Add("Fiber");
            }
        }

        public System.DateTime PreferredSendTime { get; set; }
        public string RedirectUri { get; set; }
        public List<string> Tags { get; set; }
        public string TemplateId { get; set; }
    }
}
