// A saved numbering profile holds exactly the members of NumberingRule, so it is that type.
global using NumberingRuleProfile = Talvinia.ProjectSetupTools.Models.NumberingRule;
