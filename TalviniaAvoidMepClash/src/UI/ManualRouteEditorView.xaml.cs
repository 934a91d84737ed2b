namespace Talvinia.AvoidMepClash.UI;
