/*
 * Lists map subject categories numbered from business (0) to other (21) in declaration order; the
 * names are lowercase with underscores, so Enum.ToString returns exactly those strings.
 */
namespace OnlineBase.Model
{
    public enum MapCategory
    {
        business,
        education,
        project_management,
        study_skills,
        project_planning,
        product_development,
        company_management,
        sales_and_marketing,
        six_sigma,
        skills_development,
        project_scheduling,
        project_scope,
        geography,
        history,
        language_arts,
        organizational_tools,
        science,
        earth_sciences,
        life_sciences,
        physics_chemistry,
        personal,
        other
    }
}
